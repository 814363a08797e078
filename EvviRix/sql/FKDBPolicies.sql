-- FKDBPolicies.fkdb: the data vaults (targets), the cleanup schedule and the settings.
-- Times are text "yyyy-MM-dd HH:mm:ss[.fff]" (FKSQLite.DateTimeString); '' is "never".
CREATE TABLE Targets (
  TargetID INTEGER PRIMARY KEY,
  Name TEXT NOT NULL DEFAULT '',
  Options INTEGER NOT NULL DEFAULT 0,
  URI TEXT NOT NULL DEFAULT '',
  Username TEXT NOT NULL DEFAULT '',
  EncPassword NOT NULL DEFAULT '',
  CleanupMachine TEXT NOT NULL DEFAULT '',
  RecurringVerification TEXT NOT NULL DEFAULT '',
  NeedsInitialCopy INTEGER NOT NULL DEFAULT 3,
  Quota INTEGER NOT NULL DEFAULT 0,
  SequenceNumber INTEGER NOT NULL DEFAULT -1,
  VolumeSerialNumber TEXT NOT NULL DEFAULT '',
  LastCopy TEXT NOT NULL DEFAULT '',
  NextCopy TEXT NOT NULL DEFAULT '',
  LastGoodTime TEXT NOT NULL DEFAULT '',
  LastGoodFile TEXT NOT NULL DEFAULT '',
  LastFailedTime TEXT NOT NULL DEFAULT '',
  LastFailedFile TEXT NOT NULL DEFAULT '',
  LastErrorCode INTEGER NOT NULL DEFAULT 0,
  LastErrorMessage TEXT NOT NULL DEFAULT '',
  MinToNextRetry INTEGER NOT NULL DEFAULT 0,
  TransactionID INTEGER NOT NULL DEFAULT 0
);
-- Groups (SIDs) and networks a target is restricted to; written positionally.
CREATE TABLE UserGroups (
  TargetID INTEGER NOT NULL,
  ID TEXT NOT NULL,
  Name TEXT NOT NULL DEFAULT ''
);
CREATE TABLE Networks (
  TargetID INTEGER NOT NULL,
  IPAddress TEXT NOT NULL,
  Netmask TEXT NOT NULL DEFAULT ''
);
-- One row (FKSQLite.CleanupExecuteNonQuery keeps it so). RemoteDaysOfWeek: Sunday first.
CREATE TABLE Cleanup (
  LocalIntervalMinutes INTEGER NOT NULL DEFAULT 60,
  LocalSwitches TEXT NOT NULL DEFAULT '-c',
  RemoteSwitches TEXT NOT NULL DEFAULT '-e -f -u',
  RemoteDaysOfWeek TEXT NOT NULL DEFAULT '1,1,1,1,1,1,1',
  RemoteTimeOfDay TEXT NOT NULL DEFAULT '03:00',
  LocalStartUtc TEXT NOT NULL DEFAULT '',
  LocalDoneUtc TEXT NOT NULL DEFAULT '',
  LocalStatus INTEGER NOT NULL DEFAULT 0,
  RemoteStartUtc TEXT NOT NULL DEFAULT '',
  RemoteDoneUtc TEXT NOT NULL DEFAULT '',
  RemoteStatus INTEGER NOT NULL DEFAULT 0,
  ServiceStartUtc TEXT NOT NULL DEFAULT '',
  BootTimeUtc TEXT NOT NULL DEFAULT ''
);
INSERT INTO Cleanup (LocalIntervalMinutes) VALUES (60);
-- Users seen at logon: RequestTime "yyyy-MM-dd HH:mm", the user SID, ",group SIDs".
CREATE TABLE PrimaryUsers (
  RequestTime TEXT NOT NULL,
  UserSid TEXT NOT NULL,
  SID TEXT NOT NULL DEFAULT '',
  PRIMARY KEY (RequestTime, UserSid)
);
CREATE TABLE Parameters (
  Keyword TEXT PRIMARY KEY,
  Value TEXT NOT NULL DEFAULT ''
);
