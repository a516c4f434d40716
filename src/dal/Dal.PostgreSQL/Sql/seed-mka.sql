-- U_MKA_In / U_ISOGD_Post services: WSDL, producer may send, config of the MKA messaging (systemID mapping for U_ISOGD_333..337)
UPDATE Service SET SpecWsdlUrl = 'wsdl/' || Code || '/' || Code || '.wsdl' WHERE Code IN (
    'U_MKA_371', 'U_MKA_395', 'U_ISOGD_307', 'U_ISOGD_333');
UPDATE Service SET SpecWsdlUrl = 'wsdl/COMMON_ISOGD_Load/COMMON_ISOGD_Load.wsdl' WHERE Code IN (
    'U_ISOGD_334', 'U_ISOGD_335', 'U_ISOGD_336', 'U_ISOGD_337');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'producer' AND Service.Code IN (
    'U_MKA_371', 'U_MKA_395', 'U_ISOGD_307', 'U_ISOGD_333', 'U_ISOGD_334', 'U_ISOGD_335', 'U_ISOGD_336', 'U_ISOGD_337');
UPDATE Service SET ServiceInfo =
    '<U_MKA_Config><CaseType>' || Code || '</CaseType><SystemID>SELROTIA</SystemID>'
    || '<EndpointAddress>http://mka.example/messaging</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout></U_MKA_Config>'
    WHERE Code IN ('U_MKA_371', 'U_MKA_395', 'U_ISOGD_307');
UPDATE Service SET ServiceInfo =
    '<U_ISOGD_Config><CaseType>' || Code || '</CaseType><SystemID>SELROTIA</SystemID>'
    || '<EndpointAddress>http://mka.example/messaging</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout>'
    || '<SystemId From="ISOGD_LOAD" To="ISOGD"/><SystemId From="ISOGD_ARCHIVE" To="ISOGD_ARC"/></U_ISOGD_Config>'
    WHERE Code IN ('U_ISOGD_333', 'U_ISOGD_334', 'U_ISOGD_335', 'U_ISOGD_336', 'U_ISOGD_337');
