CREATE SCHEMA IF NOT EXISTS im1inps;
CREATE TABLE IF NOT EXISTS im1inps.lastloaded (tablename varchar(128) PRIMARY KEY, lastloaded timestamp NOT NULL DEFAULT now());
