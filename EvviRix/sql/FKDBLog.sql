-- FKDBLog.fkdb: the log (FKLogging.FKLog). Severity and Category hold the enum member names.
CREATE TABLE Log (
  LogID INTEGER PRIMARY KEY,
  Application TEXT NOT NULL DEFAULT '',
  Severity TEXT NOT NULL DEFAULT '',
  Category TEXT NOT NULL DEFAULT '',
  Message TEXT NOT NULL DEFAULT '',
  LogTime TEXT NOT NULL DEFAULT ''
);
CREATE INDEX LogByTime ON Log (LogTime);
