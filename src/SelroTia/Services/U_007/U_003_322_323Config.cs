/*
 * Holds settings as plain get/set properties with no logic of its own: one catalog id, three
 * integer ID_ values, thirteen integer *_DicId values and many string values, with each *_DicId
 * paired with a string property of the same stem, such as AdmArea_DicId with AdmArea.
 */
using System.Xml.XPath;
using System.Xml.Schema;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Common;
using RawRabbit;
using NLog;
using Dal.PostgreSQL;
using Storage.Mongo;


namespace SelroTia.Services.U_007
{
    /// <summary>
    /// Mutable property bag: integers left unset stay 0 and strings left unset stay null, because
    /// nothing here assigns defaults or checks values.
    /// </summary>
    public class U_003_322_323Config
    {
        /// <summary>
        /// In the sibling config classes of this namespace, the property of this name is the value
        /// written to the CatalogId element of each outgoing message.
        /// </summary>
        public int OdopmCatalogId { get; set; }
        public int ID_DeveloperInfo { get; set; }
        public int ID_Permission { get; set; }
        public int ID_PermissionFile { get; set; }
        /// <summary>
        /// Each *_DicId integer has a string property of the same stem further down (AdmArea,
        /// District, EntryState and so on). The sibling configs use the same pairing to put a
        /// dictionary id next to a key in a DicItem.
        /// </summary>
        public int AdmArea_DicId { get; set; }
        public int ConstructionWorkType_DicId { get; set; }
        public int District_DicId { get; set; }
        public int EntryAddReason_DicId { get; set; }
        public int EntryDeleteReason_DicId { get; set; }
        public int EntryState_DicId { get; set; }
        public int FunctionalForNG_DicId { get; set; }
        public int GPZUDocumentStatus_DicId { get; set; }
        public int MainFunctional_DicId { get; set; }
        public int OrgForm_DicId { get; set; }
        public int ObjectStatus_DicId { get; set; }
        public int PermissionStatus_DicId { get; set; }
        public int SourceOfFinance_DicId { get; set; }
        /// <summary>
        /// The string properties hold text settings. ID, system_global_object_id and
        /// system_object_id are strings as well, unlike the integer ID_ values above.
        /// </summary>
        public string AdmArea { get; set; }
        public string AreaCoordinates { get; set; }
        public string CadastralNumber { get; set; }
        public string ChildEntries { get; set; }
        public string ConstructionWorkType { get; set; }
        public string Coordinates { get; set; }
        public string DevelopmentArea { get; set; }
        public string District { get; set; }
        public string EntryAddReason { get; set; }
        public string EntryDeleteReason { get; set; }
        public string EntryModifyReason { get; set; }
        public string EntryState { get; set; }
        public string FloorsAmount { get; set; }
        public string FunctionalForNG { get; set; }
        public string GPZUDocumentDate { get; set; }
        public string GPZUDocumentNumber { get; set; }
        public string GPZUDocumentStatus { get; set; }
        public string ID { get; set; }
        public string MainFunctional { get; set; }
        public string ObjectAddress { get; set; }
        public string ObjectName { get; set; }
        public string ObjectStatus { get; set; }
        public string OrgForm { get; set; }
        public string OrgName { get; set; }
        public string ParentEntries { get; set; }
        public string PermissionBeginDate { get; set; }
        public string PermissionEndDate { get; set; }
        public string PermissionFile { get; set; }
        public string PermissionFileName { get; set; }
        public string PermissionFileExtension { get; set; }
        public string PermissionNumber { get; set; }
        public string PermissionStatus { get; set; }
        public string SourceOfFinance { get; set; }
        public string system_global_object_id { get; set; }
        public string system_object_id { get; set; }
    }
}
