-- FKDBRequests.fkdb: file requests from the driver and their copies to each target.
CREATE TABLE Requests (
  RequestID INTEGER PRIMARY KEY,
  RequestType TEXT NOT NULL DEFAULT '',
  SID TEXT NOT NULL DEFAULT '',
  SourceFile TEXT NOT NULL DEFAULT '',
  HashedDir TEXT NOT NULL DEFAULT '',
  FileHashCode INTEGER NOT NULL DEFAULT 0,
  RequestTime TEXT NOT NULL DEFAULT ''
);
CREATE TABLE Transactions (
  TransactionID INTEGER PRIMARY KEY,
  RequestID INTEGER NOT NULL DEFAULT 0,
  TargetID INTEGER NOT NULL DEFAULT 0,
  TargetFile TEXT NOT NULL DEFAULT '',
  StartTime TEXT NOT NULL DEFAULT '',
  CompletionTime TEXT NOT NULL DEFAULT '',
  IsComplete INTEGER NOT NULL DEFAULT 0,
  IsSuccessful INTEGER NOT NULL DEFAULT 0,
  IsCurrent INTEGER NOT NULL DEFAULT 0,
  IsBasefile INTEGER NOT NULL DEFAULT 0,
  Disposition TEXT NOT NULL DEFAULT '',
  ErrorCode INTEGER NOT NULL DEFAULT 0,
  ErrorMessage TEXT NOT NULL DEFAULT '',
  CompressedSize INTEGER NOT NULL DEFAULT 0,
  UncompressedSize INTEGER NOT NULL DEFAULT 0,
  Retries INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX TransactionsByTarget ON Transactions (TargetID, IsComplete);
