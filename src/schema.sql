-- The schema every new database starts with (AppDatabase.CreateSchema). The shop's own
-- tables come after it from schema-shop.sql, which Migrate applies while user_version is
-- below 2; this script sets no user_version, so it stays at 0 until Migrate stamps it.

-- This computer's own settings, outside the shop's books. A NULL value reads as unset.
CREATE TABLE settings (
    key   TEXT NOT NULL PRIMARY KEY,
    value TEXT
);
