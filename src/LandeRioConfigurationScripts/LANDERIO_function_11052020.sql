CREATE OR REPLACE FUNCTION im1inps.set_lastloaded(p_tablename varchar) RETURNS timestamp AS $$
BEGIN
    INSERT INTO im1inps.lastloaded (tablename, lastloaded) VALUES (p_tablename, now())
    ON CONFLICT (tablename) DO UPDATE SET lastloaded = EXCLUDED.lastloaded;
    RETURN now();
END;
$$ LANGUAGE plpgsql;
