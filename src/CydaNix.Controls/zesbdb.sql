-- The node database that Appserver reads: .\data\zesbdb.db (SQLite).
CREATE TABLE IF NOT EXISTS appserver (
  id TEXT PRIMARY KEY NOT NULL,
  name TEXT,
  port INTEGER
);
