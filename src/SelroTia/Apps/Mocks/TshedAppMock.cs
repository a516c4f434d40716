/*
 * Implements ITshedApp with no network call: SendView ignores every argument and returns one fixed
 * Atom entry that describes a single CMIS document object. Code that depends on ITshedApp gets the
 * same well-formed XML response on every call. The class keeps no state, so calls may come in any
 * order, any number of times, and from several threads at once.
 */
using SelroTia.Apps.Interfaces;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelroTia.Apps.Mocks
{
    /// <summary>
    /// Has no fields and no constructor parameters, so it can be created with the default
    /// constructor and needs no logger or configuration.
    /// </summary>
    public class TshedAppMock : ITshedApp
    {

        /// <summary>
        /// Returns an already completed task through Task.FromResult, so awaiting it never yields
        /// and never times out. No parameter is read, so null, empty or out-of-range values for the
        /// URL, credentials, timeout, number, date, view code, request body or log context change
        /// nothing and raise no exception. Every call returns the same string content.
        /// </summary>
        public Task<string> SendView(string url, string userName, string password, TimeSpan requestTimeout, string number, DateTime date, int docView, string requestBody, IDictionary<string, object> logContext)
        {
            // The verbatim literal writes each XML quote as a doubled quote. The root entry
            // declares the Atom, app, CMIS core, messaging and restatom namespaces. It holds an
            // id, title and summary, and link elements whose rel values include self, edit, up,
            // version-history, current-version, service and describedby. It also has edit-media,
            // enclosure, alternate and view links and a content element, all pointing to the same
            // PDF content stream. The cmisra:object element declares its own xsd and xsi
            // namespaces, and one trailing extension element declares another namespace inline.
            return Task.FromResult(@"<?xml version=""1.0"" encoding=""utf-8""?>
<entry xmlns=""http://www.w3.org/2005/Atom"" xmlns:app=""http://www.w3.org/2007/app"" xmlns:cmis=""http://docs.oasis-open.org/ns/cmis/core/200908/"" xmlns:cmism=""http://docs.oasis-open.org/ns/cmis/messaging/200908/"" xmlns:cmisra=""http://docs.oasis-open.org/ns/cmis/restatom/200908/"">
  <id>http://10.126.181.96:9082/fncmis/resources/IsurTest/Content/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE</id>
  <title type=""text"">Контрольный пример.pdf</title>
  <summary type=""text"">Контрольный пример.pdf</summary>
  <published>2014-02-26T22:38:44+04:00</published>
  <updated>2014-02-26T22:38:44+04:00</updated>
  <author>
    <name>p8admin</name>
  </author>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/Content/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" rel=""self"" type=""application/atom+xml;type=entry""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/Content/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" rel=""edit"" type=""application/atom+xml;type=entry""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/AllowableActions/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" rel=""http://docs.oasis-open.org/ns/cmis/link/200908/allowableactions"" type=""application/cmisallowableactions+xml""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/Parents/IsurDocument/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE?MAX_ITEMS=25"" rel=""up"" type=""application/atom+xml;type=feed""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/Allversions/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" rel=""version-history"" type=""application/atom+xml;type=feed""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/LatestVersion/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" rel=""current-version"" type=""application/atom+xml;type=entry""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/Relationships/IsurDocument/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE?MAX_ITEMS=25"" rel=""http://docs.oasis-open.org/ns/cmis/link/200908/relationships"" type=""application/atom+xml;type=feed""/>
  <link cmisra:id=""IsurDocument"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/Type/IsurDocument?includePropertyDefinitions=true"" rel=""describedby"" type=""application/atom+xml;type=entry""/>
  <link href=""http://cmis.example:9082/fncmis/resources/Service?repositoryId=IsurTest"" rel=""service"" type=""application/atomsvc+xml""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/ContentStream/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE/-1/%D0%9A%D0%BE%D0%BD%D1%82%D1%80%D0%BE%D0%BB%D1%8C%D0%BD%D1%8B%D0%B9+%D0%BF%D1%80%D0%B8%D0%BC%D0%B5%D1%80.pdf"" length=""72709"" rel=""edit-media"" title=""Контрольный пример.pdf"" type=""application/pdf""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/ContentStream/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE/-1/%D0%9A%D0%BE%D0%BD%D1%82%D1%80%D0%BE%D0%BB%D1%8C%D0%BD%D1%8B%D0%B9+%D0%BF%D1%80%D0%B8%D0%BC%D0%B5%D1%80.pdf"" length=""72709"" rel=""enclosure"" title=""Контрольный пример.pdf"" type=""application/pdf""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/ContentStream/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE/-1/%D0%9A%D0%BE%D0%BD%D1%82%D1%80%D0%BE%D0%BB%D1%8C%D0%BD%D1%8B%D0%B9+%D0%BF%D1%80%D0%B8%D0%BC%D0%B5%D1%80.pdf"" length=""72709"" rel=""alternate"" title=""Контрольный пример.pdf"" type=""application/pdf""/>
  <link cmisra:id=""idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE"" href=""http://cmis.example:9082/fncmis/resources/IsurTest/ContentStream/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE/-1/%D0%9A%D0%BE%D0%BD%D1%82%D1%80%D0%BE%D0%BB%D1%8C%D0%BD%D1%8B%D0%B9+%D0%BF%D1%80%D0%B8%D0%BC%D0%B5%D1%80.pdf"" length=""72709"" rel=""view"" title=""Контрольный пример.pdf"" type=""application/pdf""/>
  <content src=""http://cmis.example:9082/fncmis/resources/IsurTest/ContentStream/idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE/-1/%D0%9A%D0%BE%D0%BD%D1%82%D1%80%D0%BE%D0%BB%D1%8C%D0%BD%D1%8B%D0%B9+%D0%BF%D1%80%D0%B8%D0%BC%D0%B5%D1%80.pdf"" type=""application/pdf""/>
  <app:edited>2014-02-26T22:38:44.807+04:00</app:edited>
  <cmisra:object xmlns:xsd=""http://www.w3.org/2001/XMLSchema"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
    <cmis:properties>
      <cmis:propertyDateTime displayName=""Дата создания"" localName=""CreateDate"" propertyDefinitionId=""CreateDate"" queryName=""CreateDate"">
        <cmis:value>2013-12-11T14:09:08.007+04:00</cmis:value>
      </cmis:propertyDateTime>
      <cmis:propertyString displayName=""Код типа документа"" localName=""DocumentTypeCode"" propertyDefinitionId=""DocumentTypeCode"" queryName=""DocumentTypeCode"">
        <cmis:value>111</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Код организации, ОИВ по справочнику РГУ поставщика"" localName=""SupplierRguOrganizationCode"" propertyDefinitionId=""SupplierRguOrganizationCode"" queryName=""SupplierRguOrganizationCode"">
        <cmis:value>3333</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Единый номер обращения"" localName=""UnifiedNum"" propertyDefinitionId=""UnifiedNum"" queryName=""UnifiedNum""/>
      <cmis:propertyInteger displayName=""Reservation Type"" localName=""ReservationType"" propertyDefinitionId=""ReservationType"" queryName=""ReservationType""/>
      <cmis:propertyString displayName=""Код информационной системы поставщика"" localName=""SupplierSystemCode"" propertyDefinitionId=""SupplierSystemCode"" queryName=""SupplierSystemCode"">
        <cmis:value>4444444</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Имя оператора потребителя"" localName=""ConsumerFirstName"" propertyDefinitionId=""ConsumerFirstName"" queryName=""ConsumerFirstName""/>
      <cmis:propertyString displayName=""Код государственной услуги"" localName=""ServiceCode"" propertyDefinitionId=""ServiceCode"" queryName=""ServiceCode""/>
      <cmis:propertyString displayName=""Код информационной системы потребителя"" localName=""ConsumerSystemCode"" propertyDefinitionId=""ConsumerSystemCode"" queryName=""ConsumerSystemCode""/>
      <cmis:propertyString displayName=""Name"" localName=""Name"" propertyDefinitionId=""cmis:name"" queryName=""cmis:name"">
        <cmis:value>Контрольный пример.pdf</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Creator"" localName=""Creator"" propertyDefinitionId=""cmis:createdBy"" queryName=""cmis:createdBy"">
        <cmis:value>p8admin</cmis:value>
      </cmis:propertyString>
      <cmis:propertyId displayName=""ID"" localName=""Id"" propertyDefinitionId=""cmis:objectId"" queryName=""cmis:objectId"">
        <cmis:value>idd_B5AEF9D3-38CB-4EBA-AF56-DCA4410FDEEE</cmis:value>
      </cmis:propertyId>
      <cmis:propertyString displayName=""Last Modifier"" localName=""LastModifier"" propertyDefinitionId=""cmis:lastModifiedBy"" queryName=""cmis:lastModifiedBy"">
        <cmis:value>p8admin</cmis:value>
      </cmis:propertyString>
      <cmis:propertyDateTime displayName=""Date Content Last Accessed"" localName=""DateContentLastAccessed"" propertyDefinitionId=""DateContentLastAccessed"" queryName=""DateContentLastAccessed""/>
      <cmis:propertyInteger displayName=""Indexing Failure Code"" localName=""CmIndexingFailureCode"" propertyDefinitionId=""CmIndexingFailureCode"" queryName=""CmIndexingFailureCode""/>
      <cmis:propertyString displayName=""Электронная почта оператора поставщика"" localName=""SupplierEmail"" propertyDefinitionId=""SupplierEmail"" queryName=""SupplierEmail"">
        <cmis:value>supplier@test.org</cmis:value>
      </cmis:propertyString>
      <cmis:propertyBoolean displayName=""Is Versioning Enabled"" localName=""IsVersioningEnabled"" propertyDefinitionId=""IsVersioningEnabled"" queryName=""IsVersioningEnabled"">
        <cmis:value>true</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyString displayName=""Телефон оператора поставщика"" localName=""SupplierPhone"" propertyDefinitionId=""SupplierPhone"" queryName=""SupplierPhone"">
        <cmis:value>+4(444)4444444</cmis:value>
      </cmis:propertyString>
      <cmis:propertyDateTime displayName=""Content Retention Date"" localName=""ContentRetentionDate"" propertyDefinitionId=""ContentRetentionDate"" queryName=""ContentRetentionDate""/>
      <cmis:propertyString displayName=""Код государственной функции"" localName=""FunctionCode"" propertyDefinitionId=""FunctionCode"" queryName=""FunctionCode""/>
      <cmis:propertyString displayName=""Полное наименование ОИВ по справочнику РГУ поставщика"" localName=""SupplierRguOrganizationName"" propertyDefinitionId=""SupplierRguOrganizationName"" queryName=""SupplierRguOrganizationName"">
        <cmis:value>Наименование организации поставщика данных по справочнику РГУ2</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Код организации, ОИВ поставщика"" localName=""SupplierOrganizationCode"" propertyDefinitionId=""SupplierOrganizationCode"" queryName=""SupplierOrganizationCode"">
        <cmis:value>4444</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Код организации, ОИВ потребителя"" localName=""ConsumerOrganizationCode"" propertyDefinitionId=""ConsumerOrganizationCode"" queryName=""ConsumerOrganizationCode""/>
      <cmis:propertyDateTime displayName=""Date Last Modified"" localName=""DateLastModified"" propertyDefinitionId=""cmis:lastModificationDate"" queryName=""cmis:lastModificationDate"">
        <cmis:value>2014-02-26T22:38:44.807+04:00</cmis:value>
      </cmis:propertyDateTime>
      <cmis:propertyDateTime displayName=""Date Checked In"" localName=""DateCheckedIn"" propertyDefinitionId=""DateCheckedIn"" queryName=""DateCheckedIn"">
        <cmis:value>2014-02-26T22:38:44.811+04:00</cmis:value>
      </cmis:propertyDateTime>
      <cmis:propertyString displayName=""Код типа параметра"" localName=""ParameterTypeCode"" propertyDefinitionId=""ParameterTypeCode"" queryName=""ParameterTypeCode""/>
      <cmis:propertyInteger displayName=""Minor Version Number"" localName=""MinorVersionNumber"" propertyDefinitionId=""MinorVersionNumber"" queryName=""MinorVersionNumber"">
        <cmis:value>0</cmis:value>
      </cmis:propertyInteger>
      <cmis:propertyBoolean displayName=""Is Marked For Deletion"" localName=""CmIsMarkedForDeletion"" propertyDefinitionId=""CmIsMarkedForDeletion"" queryName=""CmIsMarkedForDeletion"">
        <cmis:value>false</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyDateTime displayName=""Date Created"" localName=""DateCreated"" propertyDefinitionId=""cmis:creationDate"" queryName=""cmis:creationDate"">
        <cmis:value>2014-02-26T22:38:44.807+04:00</cmis:value>
      </cmis:propertyDateTime>
      <cmis:propertyString displayName=""Полное наименование информационной системы поставщика"" localName=""SupplierSystemName"" propertyDefinitionId=""SupplierSystemName"" queryName=""SupplierSystemName"">
        <cmis:value>Наименование информационной системы поставщика данных</cmis:value>
      </cmis:propertyString>
      <cmis:propertyBoolean displayName=""Is Frozen Version"" localName=""IsFrozenVersion"" propertyDefinitionId=""cmis:isImmutable"" queryName=""cmis:isImmutable"">
        <cmis:value>false</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyId displayName=""Indexation Id"" localName=""IndexationId"" propertyDefinitionId=""IndexationId"" queryName=""IndexationId""/>
      <cmis:propertyString displayName=""Document Title"" localName=""DocumentTitle"" propertyDefinitionId=""DocumentTitle"" queryName=""DocumentTitle"">
        <cmis:value>Контрольный пример.pdf</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Полное наименование информационной системы потребителя"" localName=""ConsumerSystemName"" propertyDefinitionId=""ConsumerSystemName"" queryName=""ConsumerSystemName""/>
      <cmis:propertyString displayName=""Отчество оператора поставщика"" localName=""SupplierPatronymic"" propertyDefinitionId=""SupplierPatronymic"" queryName=""SupplierPatronymic"">
        <cmis:value>Петрович</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Отчество оператора потребителя"" localName=""ConsumerPatronymic"" propertyDefinitionId=""ConsumerPatronymic"" queryName=""ConsumerPatronymic""/>
      <cmis:propertyString displayName=""Код организации, ОИВ по справочнику РГУ потребителя"" localName=""ConsumerRguOrganizationCode"" propertyDefinitionId=""ConsumerRguOrganizationCode"" queryName=""ConsumerRguOrganizationCode""/>
      <cmis:propertyString displayName=""Идентификатор запроса на документ"" localName=""TaskId"" propertyDefinitionId=""TaskId"" queryName=""TaskId""/>
      <cmis:propertyString displayName=""Должность оператора поставщика"" localName=""SupplierPost"" propertyDefinitionId=""SupplierPost"" queryName=""SupplierPost"">
        <cmis:value>Должность оператора поставщика данных</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Должность оператора потребителя"" localName=""ConsumerPost"" propertyDefinitionId=""ConsumerPost"" queryName=""ConsumerPost""/>
      <cmis:propertyString displayName=""Фамилия оператора поставщика"" localName=""SupplierLastName"" propertyDefinitionId=""SupplierLastName"" queryName=""SupplierLastName"">
        <cmis:value>Петров</cmis:value>
      </cmis:propertyString>
      <cmis:propertyInteger displayName=""Version Status"" localName=""VersionStatus"" propertyDefinitionId=""VersionStatus"" queryName=""VersionStatus"">
        <cmis:value>1</cmis:value>
      </cmis:propertyInteger>
      <cmis:propertyString displayName=""Имя оператора поставщика"" localName=""SupplierFirstName"" propertyDefinitionId=""SupplierFirstName"" queryName=""SupplierFirstName"">
        <cmis:value>Петр</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""Фамилия оператора потребителя"" localName=""ConsumerLastName"" propertyDefinitionId=""ConsumerLastName"" queryName=""ConsumerLastName""/>
      <cmis:propertyString displayName=""Current State"" localName=""CurrentState"" propertyDefinitionId=""CurrentState"" queryName=""CurrentState""/>
      <cmis:propertyString displayName=""Полное наименование организации, ОИВ поставщика"" localName=""SupplierOrganizationName"" propertyDefinitionId=""SupplierOrganizationName"" queryName=""SupplierOrganizationName"">
        <cmis:value>Наименование организации поставщика данных</cmis:value>
      </cmis:propertyString>
      <cmis:propertyBoolean displayName=""Is Reserved"" localName=""IsReserved"" propertyDefinitionId=""IsReserved"" queryName=""IsReserved"">
        <cmis:value>false</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyString displayName=""Полное наименование организации, ОИВ потребителя"" localName=""ConsumerOrganizationName"" propertyDefinitionId=""ConsumerOrganizationName"" queryName=""ConsumerOrganizationName""/>
      <cmis:propertyBoolean displayName=""Is In Exception State"" localName=""IsInExceptionState"" propertyDefinitionId=""IsInExceptionState"" queryName=""IsInExceptionState"">
        <cmis:value>false</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyBoolean displayName=""Is Current Version"" localName=""IsCurrentVersion"" propertyDefinitionId=""cmis:isLatestVersion"" queryName=""cmis:isLatestVersion"">
        <cmis:value>true</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyString displayName=""Электронная почта оператора потребителя"" localName=""ConsumerEmail"" propertyDefinitionId=""ConsumerEmail"" queryName=""ConsumerEmail""/>
      <cmis:propertyInteger displayName=""Classification Status"" localName=""ClassificationStatus"" propertyDefinitionId=""ClassificationStatus"" queryName=""ClassificationStatus"">
        <cmis:value>0</cmis:value>
      </cmis:propertyInteger>
      <cmis:propertyInteger displayName=""Major Version Number"" localName=""MajorVersionNumber"" propertyDefinitionId=""MajorVersionNumber"" queryName=""MajorVersionNumber"">
        <cmis:value>1</cmis:value>
      </cmis:propertyInteger>
      <cmis:propertyString displayName=""Телефон оператора потребителя"" localName=""ConsumerPhone"" propertyDefinitionId=""ConsumerPhone"" queryName=""ConsumerPhone""/>
      <cmis:propertyString displayName=""Полное наименование ОИВ по справочнику РГУ потребителя"" localName=""ConsumerRguOrganizationName"" propertyDefinitionId=""ConsumerRguOrganizationName"" queryName=""ConsumerRguOrganizationName""/>
      <cmis:propertyString displayName=""cmis:changeToken"" localName="""" propertyDefinitionId=""cmis:changeToken"" queryName=""cmis:changeToken"">
        <cmis:value>0</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""cmis:checkinComment"" localName="""" propertyDefinitionId=""cmis:checkinComment"" queryName=""cmis:checkinComment""/>
      <cmis:propertyInteger displayName=""Content Size"" localName=""ContentSize"" propertyDefinitionId=""cmis:contentStreamLength"" queryName=""cmis:contentStreamLength"">
        <cmis:value>72709</cmis:value>
      </cmis:propertyInteger>
      <cmis:propertyId displayName=""cmis:contentStreamId"" localName="""" propertyDefinitionId=""cmis:contentStreamId"" queryName=""cmis:contentStreamId"">
        <cmis:value>-1</cmis:value>
      </cmis:propertyId>
      <cmis:propertyString displayName=""Mime Type"" localName=""MimeType"" propertyDefinitionId=""cmis:contentStreamMimeType"" queryName=""cmis:contentStreamMimeType"">
        <cmis:value>application/pdf</cmis:value>
      </cmis:propertyString>
      <cmis:propertyString displayName=""cmis:contentStreamFileName"" localName="""" propertyDefinitionId=""cmis:contentStreamFileName"" queryName=""cmis:contentStreamFileName"">
        <cmis:value>Контрольный пример.pdf</cmis:value>
      </cmis:propertyString>
      <cmis:propertyId displayName=""Version Series"" localName=""VersionSeries"" propertyDefinitionId=""cmis:versionSeriesId"" queryName=""cmis:versionSeriesId"">
        <cmis:value>idv_A8E27165-092F-4103-B82E-47824E00B8B5</cmis:value>
      </cmis:propertyId>
      <cmis:propertyString displayName=""cmis:versionLabel"" localName="""" propertyDefinitionId=""cmis:versionLabel"" queryName=""cmis:versionLabel"">
        <cmis:value>1.0</cmis:value>
      </cmis:propertyString>
      <cmis:propertyBoolean displayName=""cmis:isMajorVersion"" localName="""" propertyDefinitionId=""cmis:isMajorVersion"" queryName=""cmis:isMajorVersion"">
        <cmis:value>true</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyBoolean displayName=""cmis:isLatestMajorVersion"" localName="""" propertyDefinitionId=""cmis:isLatestMajorVersion"" queryName=""cmis:isLatestMajorVersion"">
        <cmis:value>true</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyString displayName=""cmis:versionSeriesCheckedOutBy"" localName="""" propertyDefinitionId=""cmis:versionSeriesCheckedOutBy"" queryName=""cmis:versionSeriesCheckedOutBy""/>
      <cmis:propertyId displayName=""cmis:versionSeriesCheckedOutId"" localName="""" propertyDefinitionId=""cmis:versionSeriesCheckedOutId"" queryName=""cmis:versionSeriesCheckedOutId""/>
      <cmis:propertyBoolean displayName=""cmis:isVersionSeriesCheckedOut"" localName="""" propertyDefinitionId=""cmis:isVersionSeriesCheckedOut"" queryName=""cmis:isVersionSeriesCheckedOut"">
        <cmis:value>false</cmis:value>
      </cmis:propertyBoolean>
      <cmis:propertyId displayName=""cmis:baseTypeId"" localName="""" propertyDefinitionId=""cmis:baseTypeId"" queryName=""cmis:baseTypeId"">
        <cmis:value>cmis:document</cmis:value>
      </cmis:propertyId>
      <cmis:propertyId displayName=""cmis:objectTypeId"" localName="""" propertyDefinitionId=""cmis:objectTypeId"" queryName=""cmis:objectTypeId"">
        <cmis:value>IsurDocument</cmis:value>
      </cmis:propertyId>
    </cmis:properties>
    <p8ext:ClassDisplayName xmlns:p8ext=""http://www.ibm.com/xmlns/prod/ecm/cmis/p8extensions"">IsurDocument</p8ext:ClassDisplayName>
  </cmisra:object>
</entry>");
        }
    }
}
