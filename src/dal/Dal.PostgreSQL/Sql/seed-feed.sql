-- ODOPM change feed (ODOPM_In_001 -> ODOPM_Out_001) and the pollers S_014_001_03_Adapt, S_017_001_01_Adapt with the pairs they feed:
-- WSDL, configs of the pollers, producer on the In services and pollers, consumer and queue on the Out services
UPDATE Service SET SpecWsdlUrl = 'wsdl/' || Code || '/' || Code || '.wsdl' WHERE Code IN (
    'ODOPM_In_001', 'ODOPM_Out_001', 'S_014_001_03', 'S_014_001_04', 'S_017_001_01', 'S_017_001_02');
UPDATE Service SET ServiceInfo = '<S_014_001_03_Config><EndpointAddress>http://dazu.example/XMLQueueService.svc</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout><AnonymousLogin>dazu</AnonymousLogin><AnonymousPassword>dazu</AnonymousPassword><ConfirmDisable>false</ConfirmDisable><ServiceLogin>selrotia</ServiceLogin></S_014_001_03_Config>'
    WHERE Code = 'S_014_001_03_Adapt';
UPDATE Service SET ServiceInfo = '<S_017_001_01_Config><EndpointAddress>http://paidwork.example/ws/PaidWorkData</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout><TryCount>2</TryCount></S_017_001_01_Config>'
    WHERE Code = 'S_017_001_01_Adapt';
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'producer' AND Service.Code IN (
    'ODOPM_In_001', 'S_014_001_03_Adapt', 'S_014_001_03', 'S_017_001_01_Adapt', 'S_017_001_01');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'consumer' AND Service.Code IN (
    'ODOPM_Out_001', 'S_014_001_04', 'S_017_001_02');
INSERT INTO Queue(ServiceID, SystemID) SELECT ID, 3 FROM Service WHERE Code IN (
    'ODOPM_Out_001', 'S_014_001_04', 'S_017_001_02');
