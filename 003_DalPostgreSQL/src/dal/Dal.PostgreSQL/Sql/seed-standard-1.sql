-- StandardIn/StandardOut services (part 1): WSDL, producer on the In services, consumer and queue on the Out services
UPDATE Service SET SpecWsdlUrl = 'wsdl/' || Code || '/' || Code || '.wsdl' WHERE Code IN (
    'S_001_007_01', 'S_001_007_02');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'producer' AND Service.Code IN (
    'S_001_007_01');
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'consumer' AND Service.Code IN (
    'S_001_007_02');
INSERT INTO Queue(ServiceID, SystemID) SELECT ID, 3 FROM Service WHERE Code IN (
    'S_001_007_02');
