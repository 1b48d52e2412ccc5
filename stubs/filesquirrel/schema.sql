-- A stand-in for FileSquirrel's database, not the real one: only the FileEvents table, with the columns
-- FileSquirrelLink's query reads. The stand-in records no events; tests and tries insert the rows a watcher
-- would: one per file change, its time as ISO 8601 UTC text ("o" format), the chain of processes that made
-- it ("node.exe(71) <- QuaveRio.exe(42) <- explorer.exe(7)"), and the agent session it belongs to.
CREATE TABLE IF NOT EXISTS FileEvents (
    Id             INTEGER PRIMARY KEY AUTOINCREMENT,
    FullPath       TEXT    NOT NULL,
    ChangeType     TEXT    NOT NULL,  -- Created, Changed, Deleted, Renamed, or FileSquirrel for its own work
    DetectedUtc    TEXT    NOT NULL,
    ProcessChain   TEXT    NOT NULL,
    AgentSessionId INTEGER
);
