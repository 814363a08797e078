-- FKDBOFP.fkdb: open-file chunks waiting to be copied to each target.
CREATE TABLE OFPChunks (
  TransactionID INTEGER PRIMARY KEY,
  TargetID INTEGER NOT NULL,
  SID TEXT NOT NULL DEFAULT '',
  SourceChunk TEXT NOT NULL,
  SourceFile TEXT NOT NULL DEFAULT '',
  UncompressedSize INTEGER NOT NULL DEFAULT 0,
  CompressedSize INTEGER NOT NULL DEFAULT 0,
  IsComplete INTEGER NOT NULL DEFAULT 0,
  CompletionTime TEXT NOT NULL DEFAULT '',
  ErrorCode INTEGER NOT NULL DEFAULT 0,
  ErrorMessage TEXT NOT NULL DEFAULT ''
);
