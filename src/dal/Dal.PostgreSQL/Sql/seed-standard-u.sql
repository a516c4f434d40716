-- StandardIn/StandardOut services, the U_ pairs: WSDL, configs, producer on the In services, consumer and queue on the Out services
UPDATE Service SET SpecWsdlUrl = 'wsdl/' || Code || '/' || Code || '.wsdl' WHERE Code IN (
    'U_003_325_IN', 'U_003_326_OUT', 'U_003_340_IN', 'U_003_341_OUT',
    'U_004_329_In', 'U_004_330_Out', 'U_004_331_IN', 'U_004_332_OUT', 'U_004_342_In', 'U_004_343_Out', 'U_004_344_In', 'U_004_345_Out',
    'U_007_283_300', 'U_007_284_OUT',
    'U_014_308_IN', 'U_014_309_OUT', 'U_014_310_IN', 'U_014_311_OUT',
    'U_ISOGD_CONF_In', 'U_ISOGD_347_Out', 'U_ISOGD_349_Out', 'U_ISOGD_351_Out', 'U_ISOGD_353_Out',
    'U_ISOGD_355_Out', 'U_ISOGD_357_Out', 'U_ISOGD_365_Out', 'U_ISOGD_367_Out',
    'U_MGSN_385_IN', 'U_MGSN_386_OUT', 'U_MGSN_387_IN', 'U_MGSN_388_OUT', 'U_MGSN_389_IN', 'U_MGSN_390_OUT',
    'U_MKA_379_In', 'U_MKA_380_Out', 'U_MKA_381_In', 'U_MKA_382_Out', 'U_MKA_393_In', 'U_MKA_394_Out');
-- the U_007_283_300 Out services validate with the WSDL of U_007_284_OUT (their ServiceXmlUrlResolver<U_007_284_OUT>)
UPDATE Service SET SpecWsdlUrl = 'wsdl/U_007_284_OUT/U_007_284_OUT.wsdl' WHERE Code IN (
    'U_007_286_OUT', 'U_007_288_OUT', 'U_007_292_OUT', 'U_007_294_OUT', 'U_007_296_OUT', 'U_007_298_OUT', 'U_007_300_OUT');

-- U_007_283_300 logs in with the login of its config and validates the inner document against the schema of its type
UPDATE Service SET ServiceInfo = '<U_007_283_300_InConfig><AnonymousLogin>Anonymous</AnonymousLogin><AnonymousPassword />'
    || '<Document Type="AGR" Schema="http://selrotia.example/xsd/U_007_283_300/AGR" NumberField="DocNumber" DateField="DocDate" />'
    || '<Document Type="AGRApply" Schema="http://selrotia.example/xsd/U_007_283_300/AGRApply" NumberField="DocNumber" DateField="DocDate" />'
    || '<Document Type="GPZU" Schema="http://xmlns.oracle.com/MSG_GPZU_Doc" NumberField="DocHeader/DocNumber" DateField="DocHeader/DocDate" />'
    || '<Document Type="PKR" Schema="http://selrotia.example/xsd/U_007_283_300/PKR" NumberField="DocNumber" DateField="DocDate" />'
    || '<Document Type="PKRApply" Schema="http://selrotia.example/xsd/U_007_283_300/PKRApply" NumberField="DocNumber" DateField="DocDate" />'
    || '<Document Type="PPT" Schema="http://selrotia.example/xsd/U_007_283_300/PPT" NumberField="registrationNumber" DateField="registrationDate" />'
    || '<Document Type="Signboard" Schema="http://selrotia.example/xsd/U_007_283_300/Signboard" NumberField="DocNumber" DateField="DocDate" />'
    || '<Document Type="SignboardApply" Schema="http://selrotia.example/xsd/U_007_283_300/SignboardApply" NumberField="DocNumber" DateField="DocDate" />'
    || '</U_007_283_300_InConfig>' WHERE Code = 'U_007_283_300';
UPDATE Service SET ServiceInfo = '<U_007_283_300_OutConfig><DocumentType>' || t.DocumentType || '</DocumentType></U_007_283_300_OutConfig>'
FROM (VALUES ('U_007_284_OUT', 'AGR'), ('U_007_286_OUT', 'AGRApply'), ('U_007_288_OUT', 'GPZU'), ('U_007_292_OUT', 'PKR'),
             ('U_007_294_OUT', 'PKRApply'), ('U_007_296_OUT', 'PPT'), ('U_007_298_OUT', 'Signboard'), ('U_007_300_OUT', 'SignboardApply'))
    AS t(Code, DocumentType) WHERE Service.Code = t.Code;
UPDATE Service SET ServiceInfo = '<U_ISOGD_CONF_OutConfig><CaseType>' || t.CaseType || '</CaseType></U_ISOGD_CONF_OutConfig>'
FROM (VALUES ('U_ISOGD_347_Out', 'CONF_347'), ('U_ISOGD_349_Out', 'CONF_349'), ('U_ISOGD_351_Out', 'CONF_351'), ('U_ISOGD_353_Out', 'CONF_353'),
             ('U_ISOGD_355_Out', 'CONF_355'), ('U_ISOGD_357_Out', 'CONF_357'), ('U_ISOGD_365_Out', 'CONF_365'), ('U_ISOGD_367_Out', 'CONF_367'))
    AS t(Code, CaseType) WHERE Service.Code = t.Code;

INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'producer' AND Service.Code IN (
    'U_003_325_IN', 'U_003_340_IN', 'U_004_329_In', 'U_004_331_IN', 'U_004_342_In', 'U_004_344_In',
    'U_014_308_IN', 'U_014_310_IN', 'U_ISOGD_CONF_In', 'U_MGSN_385_IN', 'U_MGSN_387_IN', 'U_MGSN_389_IN',
    'U_MKA_379_In', 'U_MKA_381_In', 'U_MKA_393_In');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'Anonymous' AND Service.Code IN (
    'U_007_283_300');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'consumer' AND Service.Code IN (
    'U_003_326_OUT', 'U_003_341_OUT', 'U_004_330_Out', 'U_004_332_OUT', 'U_004_343_Out', 'U_004_345_Out',
    'U_007_284_OUT', 'U_007_286_OUT', 'U_007_288_OUT', 'U_007_292_OUT', 'U_007_294_OUT', 'U_007_296_OUT', 'U_007_298_OUT', 'U_007_300_OUT',
    'U_014_309_OUT', 'U_014_311_OUT',
    'U_ISOGD_347_Out', 'U_ISOGD_349_Out', 'U_ISOGD_351_Out', 'U_ISOGD_353_Out',
    'U_ISOGD_355_Out', 'U_ISOGD_357_Out', 'U_ISOGD_365_Out', 'U_ISOGD_367_Out',
    'U_MGSN_386_OUT', 'U_MGSN_388_OUT', 'U_MGSN_390_OUT', 'U_MKA_380_Out', 'U_MKA_382_Out', 'U_MKA_394_Out');
INSERT INTO Queue(ServiceID, SystemID) SELECT ID, 3 FROM Service WHERE Code IN (
    'U_003_326_OUT', 'U_003_341_OUT', 'U_004_330_Out', 'U_004_332_OUT', 'U_004_343_Out', 'U_004_345_Out',
    'U_007_284_OUT', 'U_007_286_OUT', 'U_007_288_OUT', 'U_007_292_OUT', 'U_007_294_OUT', 'U_007_296_OUT', 'U_007_298_OUT', 'U_007_300_OUT',
    'U_014_309_OUT', 'U_014_311_OUT',
    'U_ISOGD_347_Out', 'U_ISOGD_349_Out', 'U_ISOGD_351_Out', 'U_ISOGD_353_Out',
    'U_ISOGD_355_Out', 'U_ISOGD_357_Out', 'U_ISOGD_365_Out', 'U_ISOGD_367_Out',
    'U_MGSN_386_OUT', 'U_MGSN_388_OUT', 'U_MGSN_390_OUT', 'U_MKA_380_Out', 'U_MKA_382_Out', 'U_MKA_394_Out');
