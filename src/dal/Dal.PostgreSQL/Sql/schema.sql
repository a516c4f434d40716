-- Schema of the tables and the routine that DalPostgreSQL uses
CREATE EXTENSION IF NOT EXISTS pgcrypto;
CREATE TABLE Service (
    ID           smallserial  PRIMARY KEY,
    Code         varchar(100) NOT NULL UNIQUE,
    SpecWsdlUrl  varchar(1000),
    ServiceInfo  text
);
CREATE TABLE Users (
    ID           smallserial  PRIMARY KEY,
    Name         varchar(255) NOT NULL,
    Login        varchar(100) NOT NULL UNIQUE,
    PasswordHash varchar(60),
    SystemID     smallint     NOT NULL,
    Enabled      boolean      NOT NULL DEFAULT true
);
CREATE TABLE Service_User (
    ServiceID    smallint NOT NULL,
    UserID       smallint NOT NULL,
    Enabled      boolean  NOT NULL DEFAULT true,
    PRIMARY KEY (ServiceID, UserID)
);
CREATE TABLE UserCertificate (
    UserID          smallint     NOT NULL,
    OuterLogin      varchar(255) NOT NULL,
    CertificateHash varchar(128) NOT NULL,
    ExpireDate      timestamp,
    Enabled         boolean      NOT NULL DEFAULT true
);
CREATE TABLE Queue (
    ID           smallserial PRIMARY KEY,
    ServiceID    smallint NOT NULL,
    SystemID     smallint NOT NULL
);
CREATE TABLE Document (
    ID                  serial    PRIMARY KEY,
    ServiceID           smallint  NOT NULL,
    OuterDocumentID     varchar(255),
    OuterDocumentNumber varchar(255),
    OuterDateTime       timestamp,
    ConfirmUID          uuid      NOT NULL,
    StorageID           uuid,
    cDateTime           timestamp NOT NULL,
    cUserID             smallint
);
CREATE TABLE DocumentQueue (
    DocumentID           integer   NOT NULL,
    QueueID              smallint  NOT NULL,
    DocumentQueueStateID smallint  NOT NULL,
    cDateTime            timestamp NOT NULL,
    cUserID              smallint,
    hDateTime            timestamp NOT NULL,
    hUserID              smallint,
    PRIMARY KEY (DocumentID, QueueID)
);
CREATE TABLE Xsd (
    URL          varchar(1000) PRIMARY KEY,
    Body         text
);
CREATE TABLE AsyncRequest (
    ID             bigserial PRIMARY KEY,
    ServiceId      smallint  NOT NULL,
    ServiceNumber  varchar(100),
    OuterRequestID varchar(255),
    MessageID      uuid,
    UserID         smallint,
    cDateTime      timestamp NOT NULL,
    DocumentID     integer,
    ErrorText      text
);
CREATE TABLE AsurMessage (
    ID                bigserial PRIMARY KEY,
    AsyncRequestID    bigint    NOT NULL,
    MessageID         varchar(100),
    AsurMessageTypeID smallint  NOT NULL,
    OuterMessageID    varchar(255),
    ProviderID        varchar(255),
    RelatesTo         bigint,
    StatusCode        integer,
    cDateTime         timestamp NOT NULL
);
CREATE SEQUENCE AsurServiceNumber_seq;
CREATE PROCEDURE AsurSequence_Get(v_fromorgcode text, v_toorgcode text, v_systemcode text,
                                  INOUT result bigint DEFAULT NULL)
LANGUAGE plpgsql AS $$ BEGIN result := nextval('AsurServiceNumber_seq'); END $$;
