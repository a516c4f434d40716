-- ASUR v5 exchange (U_EGRUL_363, U_SNILS_370 and ASUR_In_001) and documents served to ASUR v3 (S_002_001_03, S_018_001_03):
-- WSDL, configs, the requesting system on U_EGRUL_363/U_SNILS_370 with its queue, and the Anonymous user that
-- ASUR_In_001 and S_002_001_03 log in as (AnonymousLogin/AnonymusLogin of their configs; S_018_001_03 logs nobody in)
UPDATE Service SET SpecWsdlUrl = 'wsdl/' || Code || '/' || Code || '.wsdl' WHERE Code IN (
    'ASUR_In_001', 'U_EGRUL_363', 'U_SNILS_370', 'S_002_001_03', 'S_018_001_03');
UPDATE Service SET ServiceInfo = '<AsurConfig>'
    || '<AsurV5EndpointAddress>http://asur.example/coordinate/v5</AsurV5EndpointAddress>'
    || '<SigningServiceUrl>http://signing.example/sign</SigningServiceUrl>'
    || '<VerifyingServiceUrl>http://signing.example/verify</VerifyingServiceUrl>'
    || '<AnonymousLogin>Anonymous</AnonymousLogin><AnonymousPassword></AnonymousPassword>'
    || '</AsurConfig>' WHERE Code = 'ASUR_In_001';
UPDATE Service SET ServiceInfo = '<' || Config || '>'
    || '<ToOrgCode>2002</ToOrgCode><FromOrgCode>1001</FromOrgCode><SystemCode>1001001</SystemCode>'
    || '<ServiceTypeCode>' || TypeCode || '</ServiceTypeCode>'
    || '<ResponsibleLastName>Иванов</ResponsibleLastName><ResponsibleFirstName>Иван</ResponsibleFirstName>'
    || '<ResponsibleMiddleName>Иванович</ResponsibleMiddleName><ResponsibleJobTitle>Специалист</ResponsibleJobTitle>'
    || '<ResponsiblePhone>+7 000 000-00-00</ResponsiblePhone><ResponsibleEmail>responsible@department.example</ResponsibleEmail>'
    || '<DepartmentName>Департамент</DepartmentName><DepartmentInn>7700000000</DepartmentInn>'
    || '<DepartmentOgrn>1027700000000</DepartmentOgrn><IsTestMessage>false</IsTestMessage>'
    || '</' || Config || '>'
FROM (VALUES ('U_EGRUL_363', 'EgrulConfig', '000363'), ('U_SNILS_370', 'U_SNILS_370Config', '000370')) AS c(ServiceCode, Config, TypeCode)
WHERE Code = c.ServiceCode;
UPDATE Service SET ServiceInfo = '<S_002_001_03Config>'
    || '<AnonymusLogin>Anonymous</AnonymusLogin><AnonymusPassword></AnonymusPassword>'
    || '<VerifyingServiceUrl>http://signing.example/verify</VerifyingServiceUrl><SignServiceUrl>http://signing.example/sign</SignServiceUrl>'
    || '<PemCertServiceUrl>http://signing.example/pem</PemCertServiceUrl><DigestServiceUrl>http://signing.example/digest</DigestServiceUrl>'
    || '<SenderCode>MGE001001</SenderCode><SenderName>Архив документов</SenderName>'
    || '<RecipientCode>ASUR01001</RecipientCode><RecipientName>АСУР</RecipientName>'
    || '<OriginatorCode>ASUR01001</OriginatorCode><OriginatorName>АСУР</OriginatorName>'
    || '<ServiceMnemonic>GetDocuments</ServiceMnemonic><ServiceVersion>3.00</ServiceVersion><TypeCode>GSRV</TypeCode><ExchangeType>2</ExchangeType>'
    || '<ResponsibleLastName>Петров</ResponsibleLastName><ResponsibleFirstName>Пётр</ResponsibleFirstName>'
    || '<ResponsiblePhone>+7 000 000-00-01</ResponsiblePhone><ResponsibleEmail>archive@department.example</ResponsibleEmail>'
    || '<DepartmentName>Архив</DepartmentName>'
    || '<MgeUrl>http://mge.example/documents</MgeUrl><MgeTimeout>PT1M</MgeTimeout>'
    || '<TshedUrl>http://tshed.example/cmis</TshedUrl><TshedUserName>tshed</TshedUserName><TshedPassword>tshed</TshedPassword>'
    || '<TshedTimeout>PT1M</TshedTimeout>'
    || '</S_002_001_03Config>' WHERE Code = 'S_002_001_03';
UPDATE Service SET ServiceInfo = '<S_018_001_03Config>'
    || '<AnonymusLogin>Anonymous</AnonymusLogin><AnonymusPassword></AnonymusPassword>'
    || '<VerifyingServiceUrl>http://signing.example/verify</VerifyingServiceUrl><SignServiceUrl>http://signing.example/sign</SignServiceUrl>'
    || '<SenderCode>MGE001001</SenderCode><SenderName>Архив документов</SenderName>'
    || '<RecipientCode>ASUR01001</RecipientCode><RecipientName>АСУР</RecipientName>'
    || '<OriginatorCode>ASUR01001</OriginatorCode><OriginatorName>АСУР</OriginatorName>'
    || '<ServiceMnemonic>GetDocuments</ServiceMnemonic><ServiceVersion>3.00</ServiceVersion><TypeCode>GSRV</TypeCode><ExchangeType>2</ExchangeType>'
    || '<ResponsibleLastName>Петров</ResponsibleLastName><ResponsibleFirstName>Пётр</ResponsibleFirstName>'
    || '<ResponsiblePhone>+7 000 000-00-01</ResponsiblePhone><ResponsibleEmail>archive@department.example</ResponsibleEmail>'
    || '<DepartmentName>Архив</DepartmentName>'
    || '</S_018_001_03Config>' WHERE Code = 'S_018_001_03';
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'Anonymous' AND Service.Code IN (
    'ASUR_In_001', 'S_002_001_03');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'consumer' AND Service.Code IN (
    'U_EGRUL_363', 'U_SNILS_370');
INSERT INTO Queue(ServiceID, SystemID) SELECT ID, 3 FROM Service WHERE Code IN (
    'U_EGRUL_363', 'U_SNILS_370');
