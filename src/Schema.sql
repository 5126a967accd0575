-- The audit log table and the semaphore table that the program reads and writes.
CREATE TABLE STB_LOG (
    RowId bigint NOT NULL PRIMARY KEY,
    Client nvarchar(100),
    SolraDexId nvarchar(100),
    LocalUser nvarchar(100),
    Mode nchar(1),
    Application nvarchar(100),
    FunctionProgram nvarchar(100),
    Action nvarchar(20),
    Operation nchar(1),
    Message nvarchar(4000),
    TimeStamp datetime,
    DesControl varchar(40)
);

CREATE TABLE STB_LOG_SEM (
    LastSentLogId numeric(18,0),
    LastSuccesfullyExecution datetime,
    LastUUID nvarchar(50)
);

INSERT INTO STB_LOG_SEM (LastSentLogId) VALUES (0);
