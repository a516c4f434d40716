-- StandardGet services (MGSN, MGE, GPZU): producer may fetch files, config of each outside system
INSERT INTO Service_User(ServiceID, UserID) SELECT Service.ID, Users.ID FROM Service, Users WHERE Users.Login = 'producer' AND Service.Code IN (
    'S_001_001_10', 'S_001_002_10', 'S_001_003_10', 'S_002_001_10', 'S_011_012_10', 'S_011_013_10', 'S_011_018_10');
UPDATE Service SET ServiceInfo =
    '<StandardGetConfig><EndpointAddress>http://mgsn.example/getdocument</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout></StandardGetConfig>'
    WHERE Code IN ('S_001_001_10', 'S_001_002_10', 'S_001_003_10');
UPDATE Service SET ServiceInfo =
    '<StandardGetConfig><EndpointAddress>http://mge.example/getdocument</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout></StandardGetConfig>'
    WHERE Code = 'S_002_001_10';
UPDATE Service SET ServiceInfo =
    '<GpzuGetServiceConfig><EndpointAddress>http://gpzu.example/getdocument</EndpointAddress><ServiceTimeout>PT30S</ServiceTimeout>'
    || '<AnonymousLogin>gateway</AnonymousLogin><AnonymousPassword>gateway</AnonymousPassword><Act>getdoc</Act></GpzuGetServiceConfig>'
    WHERE Code IN ('S_011_012_10', 'S_011_013_10', 'S_011_018_10');
