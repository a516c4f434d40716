-- Rows a first run needs: services (Code = the service's Name), users and their rights, queues of the Out services
INSERT INTO Users(Name, Login, PasswordHash, SystemID) VALUES
    ('Anonymous', 'Anonymous', '', 1),
    ('producer', 'producer', md5('producer'), 2),
    ('consumer', 'consumer', md5('consumer'), 3);
