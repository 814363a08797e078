-- FKDBCopy.fkdb: full copies (syncs) to the targets and the files they still have to copy.
CREATE TABLE Syncs (
  SyncID INTEGER PRIMARY KEY,
  TargetID INTEGER NOT NULL DEFAULT 0,
  Type TEXT NOT NULL DEFAULT '',
  IsActive INTEGER NOT NULL DEFAULT 0,
  IsComplete INTEGER NOT NULL DEFAULT 0,
  StartTime TEXT NOT NULL DEFAULT '',
  LastFileDone TEXT NOT NULL DEFAULT ''
);
-- "C|path" (protected file) or "O|path" (open file), in path order.
CREATE TABLE SyncFiles (
  Path TEXT PRIMARY KEY
);
