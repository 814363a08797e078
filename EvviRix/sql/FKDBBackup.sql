-- FKDBBackup.fkdb: what was copied to each target, and the activity reported to the policy server.
CREATE TABLE BackupOperations (
  TimeUtc TEXT NOT NULL DEFAULT '',
  TargetID INTEGER NOT NULL DEFAULT 0,
  Flags INTEGER NOT NULL DEFAULT 0,
  SourceFile TEXT NOT NULL DEFAULT '',
  VersionName TEXT NOT NULL DEFAULT '',
  ChunkNumber INTEGER NOT NULL DEFAULT 0,
  Chunks INTEGER NOT NULL DEFAULT 0,
  FileHashCode INTEGER NOT NULL DEFAULT 0,
  BytesSent INTEGER NOT NULL DEFAULT 0,
  ErrorCode INTEGER NOT NULL DEFAULT 0,
  ErrorMessage TEXT NOT NULL DEFAULT ''
);
CREATE TABLE BackupActivity (
  TargetID INTEGER NOT NULL,
  WhenReportedUtc TEXT NOT NULL,
  cfpfilesqueued INTEGER, ofpfilesqueued INTEGER,
  cfpbaselinescopied INTEGER, cfpbaselinebytes INTEGER, cfpversionscopied INTEGER, cfpversionbytes INTEGER,
  ofpbaselinescopied INTEGER, ofpbaselinebytes INTEGER, ofpversionscopied INTEGER, ofpversionbytes INTEGER,
  errorcount INTEGER, lasterrorcode INTEGER, lasterrortime TEXT, lasterrormessage TEXT
);
