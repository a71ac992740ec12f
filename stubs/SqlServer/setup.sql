-- Stand-in for SQL Server: the PostgreSQL side of the stand-in, run in each database it creates
-- (SqlServerStandIn --init). A plain stand-in so the project's code can run; not a SQL Server.
-- It gives PostgreSQL the T-SQL behaviour the project's SQL relies on, so that SQL needs no rewrite.
CREATE SCHEMA IF NOT EXISTS dbo;

-- SQL Server stores an int in a bit column and compares bit with int; so does this database.
UPDATE pg_cast SET castcontext = 'a' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
CREATE FUNCTION public.bit_eq(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE FUNCTION public.bit_eq(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $2 = ($1 <> 0)';
CREATE FUNCTION public.bit_ne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE FUNCTION public.bit_ne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $2 <> ($1 <> 0)';
CREATE OPERATOR public.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.bit_eq);
CREATE OPERATOR public.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = public.bit_eq);
CREATE OPERATOR public.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = public.bit_ne);
CREATE OPERATOR public.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = public.bit_ne);

-- String concatenation with +.
CREATE OPERATOR public.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);

CREATE FUNCTION public.isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION public.isnull(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2::boolean)';
CREATE FUNCTION public.isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT coalesce($1, $2)';
CREATE FUNCTION public.getdate() RETURNS timestamp
    LANGUAGE sql STABLE AS 'SELECT statement_timestamp()::timestamp(3)';
CREATE FUNCTION public.newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';

-- DATEADD(part, n, date); the stand-in passes the date part as a string.
CREATE FUNCTION public.dateadd(part text, n double precision, d timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$
    SELECT d + n * ('1 ' || CASE lower(part) WHEN 'yy' THEN 'year' WHEN 'mm' THEN 'month' WHEN 'dd' THEN 'day'
        WHEN 'hh' THEN 'hour' WHEN 'mi' THEN 'minute' WHEN 'ss' THEN 'second' ELSE lower(part) END)::interval $$;

-- SCOPE_IDENTITY(): the identity value this session generated last, numeric like SQL Server's,
-- NULL before any.
CREATE FUNCTION public.scope_identity() RETURNS numeric LANGUAGE plpgsql VOLATILE AS $$
BEGIN
    RETURN lastval();
EXCEPTION WHEN object_not_in_prerequisite_state THEN
    RETURN NULL;
END $$;

-- SET IDENTITY_INSERT t OFF: moves the identity of t past the ids inserted by hand.
CREATE FUNCTION public.identity_sync(t regclass) RETURNS void LANGUAGE plpgsql AS $$
DECLARE
    c name;
    m bigint;
BEGIN
    SELECT attname INTO c FROM pg_attribute WHERE attrelid = t AND attidentity <> '';
    IF c IS NOT NULL THEN
        EXECUTE format('SELECT max(%I) FROM %s', c, t) INTO m;
        IF m IS NOT NULL THEN
            PERFORM setval(pg_get_serial_sequence(t::text, c), m);
        END IF;
    END IF;
END $$;
