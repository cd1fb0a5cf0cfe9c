-- Part of the SQL Server stand-in: the T-SQL compatibility layer, run FIRST in every PostgreSQL database
-- (sbhastakabul, ahbs, master) before the application tables are created.
-- Schemas: dbo (application tables), tsql (functions, operators and aggregates that make T-SQL run), sys (SQL Server
-- catalog views), tsql_information_schema (INFORMATION_SCHEMA views; the translator renames the qualifier).
-- Sessions use search_path "dbo, tsql, pg_catalog, public": tsql comes BEFORE pg_catalog, so COUNT/SUM/AVG below
-- replace the built-in ones (SQL Server result types) and "=" / "<>" on text compare like SQL Server's default
-- collation (case-insensitive, trailing blanks ignored).
-- Idempotent: may be run again on a database that already has it.

CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS tsql;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE SCHEMA IF NOT EXISTS tsql_information_schema;

DO $$ BEGIN
  EXECUTE format('ALTER DATABASE %I SET search_path = dbo, tsql, pg_catalog, public', current_database());
EXCEPTION WHEN insufficient_privilege THEN NULL;
END $$;
SET search_path = dbo, tsql, pg_catalog, public;

-- views are dropped and recreated (CREATE OR REPLACE VIEW cannot change a column's type on a later version)
DROP VIEW IF EXISTS sys.partitions, sys.index_columns, sys.indexes, tsql.indeksler, sys.types, sys.columns, sys.views,
  sys.tables, sys.objects, tsql_information_schema.schemata, sys.schemas, tsql_information_schema.tables,
  tsql_information_schema.columns, sys.databases CASCADE;

-- ---------------------------------------------------------------- errors with SQL Server numbers
-- The session maps HINT 'tsql:<n>' to SQL Server error number n.
CREATE OR REPLACE FUNCTION tsql._hata(mesaj text, numara integer) RETURNS text
LANGUAGE plpgsql AS $$
BEGIN
  RAISE EXCEPTION USING MESSAGE = mesaj, HINT = 'tsql:' || numara, ERRCODE = 'P0001';
END $$;

-- ---------------------------------------------------------------- aggregates with SQL Server result types
-- COUNT → int, COUNT_BIG → bigint, SUM(int|smallint) → int, SUM(bigint) → bigint, AVG(int) → int, AVG(bigint) → bigint.
CREATE OR REPLACE FUNCTION tsql._int4e(bigint) RETURNS integer LANGUAGE sql IMMUTABLE STRICT PARALLEL SAFE AS 'SELECT $1::integer';
CREATE OR REPLACE AGGREGATE tsql.count(*) (SFUNC = pg_catalog.int8inc, STYPE = bigint, INITCOND = '0',
  FINALFUNC = tsql._int4e, COMBINEFUNC = pg_catalog.int8pl, PARALLEL = SAFE);
CREATE OR REPLACE AGGREGATE tsql.count("any") (SFUNC = pg_catalog.int8inc_any, STYPE = bigint, INITCOND = '0',
  FINALFUNC = tsql._int4e, COMBINEFUNC = pg_catalog.int8pl, PARALLEL = SAFE);
CREATE OR REPLACE AGGREGATE tsql.count_big(*) (SFUNC = pg_catalog.int8inc, STYPE = bigint, INITCOND = '0',
  COMBINEFUNC = pg_catalog.int8pl, PARALLEL = SAFE);
CREATE OR REPLACE AGGREGATE tsql.count_big("any") (SFUNC = pg_catalog.int8inc_any, STYPE = bigint, INITCOND = '0',
  COMBINEFUNC = pg_catalog.int8pl, PARALLEL = SAFE);
CREATE OR REPLACE AGGREGATE tsql.sum(integer) (SFUNC = pg_catalog.int4pl, STYPE = integer, COMBINEFUNC = pg_catalog.int4pl, PARALLEL = SAFE);
CREATE OR REPLACE AGGREGATE tsql.sum(bigint) (SFUNC = pg_catalog.int8pl, STYPE = bigint, COMBINEFUNC = pg_catalog.int8pl, PARALLEL = SAFE);
CREATE OR REPLACE FUNCTION tsql._topla2(integer, smallint) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT CASE WHEN $2 IS NULL THEN $1 ELSE pg_catalog.int4pl(coalesce($1, 0), $2::integer) END';
CREATE OR REPLACE AGGREGATE tsql.sum(smallint) (SFUNC = tsql._topla2, STYPE = integer, PARALLEL = SAFE);
CREATE OR REPLACE FUNCTION tsql._ortalama_int(bigint[]) RETURNS integer LANGUAGE sql IMMUTABLE STRICT PARALLEL SAFE
  AS 'SELECT CASE WHEN $1[1] = 0 THEN NULL ELSE trunc($1[2]::numeric / $1[1])::integer END';
CREATE OR REPLACE AGGREGATE tsql.avg(integer) (SFUNC = pg_catalog.int4_avg_accum, STYPE = bigint[], INITCOND = '{0,0}',
  FINALFUNC = tsql._ortalama_int, PARALLEL = SAFE);
CREATE OR REPLACE AGGREGATE tsql.avg(smallint) (SFUNC = pg_catalog.int2_avg_accum, STYPE = bigint[], INITCOND = '{0,0}',
  FINALFUNC = tsql._ortalama_int, PARALLEL = SAFE);
CREATE OR REPLACE FUNCTION tsql._ortalama8_adim(numeric[], bigint) RETURNS numeric[] LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT CASE WHEN $2 IS NULL THEN $1 ELSE ARRAY[$1[1] + 1, $1[2] + $2] END';
CREATE OR REPLACE FUNCTION tsql._ortalama8(numeric[]) RETURNS bigint LANGUAGE sql IMMUTABLE STRICT PARALLEL SAFE
  AS 'SELECT CASE WHEN $1[1] = 0 THEN NULL ELSE trunc($1[2] / $1[1])::bigint END';
CREATE OR REPLACE AGGREGATE tsql.avg(bigint) (SFUNC = tsql._ortalama8_adim, STYPE = numeric[], INITCOND = '{0,0}',
  FINALFUNC = tsql._ortalama8, PARALLEL = SAFE);

-- ---------------------------------------------------------------- operators
-- text "=" / "<>": case-insensitive, trailing blanks ignored (SQL Server's default collation). The SQL bodies are
-- inlined by the planner, so joins on them can still hash or merge.
CREATE OR REPLACE FUNCTION tsql._metin_esit(text, text) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT pg_catalog.lower(pg_catalog.rtrim($1)) OPERATOR(pg_catalog.=) pg_catalog.lower(pg_catalog.rtrim($2)) $$;
CREATE OR REPLACE FUNCTION tsql._metin_farkli(text, text) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT pg_catalog.lower(pg_catalog.rtrim($1)) OPERATOR(pg_catalog.<>) pg_catalog.lower(pg_catalog.rtrim($2)) $$;
-- bit columns (boolean) compared with 0/1: SILINDI = 0, DURUM = 1, 1 = DURUM
CREATE OR REPLACE FUNCTION tsql._bit_esit(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $1 OPERATOR(pg_catalog.=) ($2 OPERATOR(pg_catalog.<>) 0) $$;
CREATE OR REPLACE FUNCTION tsql._bit_farkli(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $1 OPERATOR(pg_catalog.<>) ($2 OPERATOR(pg_catalog.<>) 0) $$;
CREATE OR REPLACE FUNCTION tsql._bit_esit2(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $2 OPERATOR(pg_catalog.=) ($1 OPERATOR(pg_catalog.<>) 0) $$;
CREATE OR REPLACE FUNCTION tsql._bit_farkli2(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $2 OPERATOR(pg_catalog.<>) ($1 OPERATOR(pg_catalog.<>) 0) $$;
-- '+' joins strings; datetime + n adds days
CREATE OR REPLACE FUNCTION tsql._metin_ekle(text, text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $1 OPERATOR(pg_catalog.||) $2 $$;
CREATE OR REPLACE FUNCTION tsql._tarih_ekle(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $1 OPERATOR(pg_catalog.+) make_interval(days => $2) $$;
CREATE OR REPLACE FUNCTION tsql._tarih_cikar(timestamp, integer) RETURNS timestamp LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT $1 OPERATOR(pg_catalog.-) make_interval(days => $2) $$;

DO $$
DECLARE
  o record;
BEGIN
  FOR o IN SELECT * FROM (VALUES
      ('=',  'text', 'text', 'tsql._metin_esit', '=', '<>'),
      ('<>', 'text', 'text', 'tsql._metin_farkli', '<>', '='),
      ('=',  'boolean', 'integer', 'tsql._bit_esit', NULL, '<>'),
      ('<>', 'boolean', 'integer', 'tsql._bit_farkli', NULL, '='),
      ('=',  'integer', 'boolean', 'tsql._bit_esit2', NULL, '<>'),
      ('<>', 'integer', 'boolean', 'tsql._bit_farkli2', NULL, '='),
      ('+',  'text', 'text', 'tsql._metin_ekle', NULL, NULL),
      ('+',  'timestamp', 'integer', 'tsql._tarih_ekle', NULL, NULL),
      ('-',  'timestamp', 'integer', 'tsql._tarih_cikar', NULL, NULL)
    ) v(ad, sol, sag, fn, es, karsit)
  LOOP
    IF NOT EXISTS (SELECT 1 FROM pg_operator p JOIN pg_namespace n ON n.oid = p.oprnamespace
                   WHERE n.nspname = 'tsql' AND p.oprname = o.ad
                     AND p.oprleft = o.sol::regtype AND p.oprright = o.sag::regtype AND p.oprcode <> 0) THEN
      EXECUTE format('CREATE OPERATOR tsql.%s (LEFTARG = %s, RIGHTARG = %s, FUNCTION = %s%s%s%s)',
        o.ad, o.sol, o.sag, o.fn,
        CASE WHEN o.es IS NOT NULL THEN format(', COMMUTATOR = OPERATOR(tsql.%s)', o.es) ELSE '' END,
        CASE WHEN o.karsit IS NOT NULL THEN format(', NEGATOR = OPERATOR(tsql.%s)', o.karsit) ELSE '' END,
        CASE WHEN o.ad = '=' THEN ', RESTRICT = eqsel, JOIN = eqjoinsel'
             WHEN o.ad = '<>' THEN ', RESTRICT = neqsel, JOIN = neqjoinsel' ELSE '' END);
    END IF;
  END LOOP;
END $$;

-- 0/1 into a bit (boolean) column: INSERT ... VALUES (..., 1, 0), UPDATE ... SET SILINDI = 0, an int parameter.
-- PostgreSQL's integer → boolean cast is explicit only; make it an assignment cast (needs superuser, else skipped).
DO $$ BEGIN
  UPDATE pg_catalog.pg_cast SET castcontext = 'a'
   WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype AND castcontext = 'e';
EXCEPTION WHEN insufficient_privilege THEN RAISE NOTICE 'integer → boolean assignment cast not enabled (not superuser)';
END $$;

-- ---------------------------------------------------------------- scalar functions
CREATE OR REPLACE FUNCTION tsql.isnull(anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION tsql.isnull(text, text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT coalesce($1, $2)';
CREATE OR REPLACE FUNCTION tsql.isnull(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT coalesce($1, $2 <> 0)';
CREATE OR REPLACE FUNCTION tsql.iif(boolean, anycompatible, anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT CASE WHEN $1 THEN $2 ELSE $3 END';

-- LEN: characters without trailing blanks, int
CREATE OR REPLACE FUNCTION tsql.len(text) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$ SELECT length(rtrim($1, ' '))::integer $$;
CREATE OR REPLACE FUNCTION tsql.len(integer) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT length($1::text)::integer';
CREATE OR REPLACE FUNCTION tsql.len(bigint) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT length($1::text)::integer';
CREATE OR REPLACE FUNCTION tsql.len(numeric) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT length($1::text)::integer';
CREATE OR REPLACE FUNCTION tsql.datalength(text) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT (2 * length($1))::integer';
CREATE OR REPLACE FUNCTION tsql.datalength(bytea) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT octet_length($1)::integer';
CREATE OR REPLACE FUNCTION tsql.charindex(aranan text, metin text, baslangic integer DEFAULT 1) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE WHEN aranan IS NULL OR metin IS NULL THEN NULL
              ELSE coalesce(nullif(strpos(lower(substr(metin, greatest(coalesce(baslangic, 1), 1))), lower(aranan)), 0)
                            + greatest(coalesce(baslangic, 1), 1) - 1, 0) END $$;
CREATE OR REPLACE FUNCTION tsql.replicate(text, integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT repeat($1, $2)';
CREATE OR REPLACE FUNCTION tsql.space(integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$ SELECT repeat(' ', $1) $$;
CREATE OR REPLACE FUNCTION tsql.stuff(text, integer, integer, text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE WHEN $2 < 1 OR $2 > length($1) + 1 OR $3 < 0 THEN NULL
              ELSE overlay($1 placing coalesce($4, '') from $2 for $3) END $$;
CREATE OR REPLACE FUNCTION tsql.isnumeric(text) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE WHEN $1 ~ '^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?\s*$' THEN 1 ELSE 0 END $$;
CREATE OR REPLACE FUNCTION tsql.newid() RETURNS uuid LANGUAGE sql VOLATILE AS 'SELECT gen_random_uuid()';
-- SCOPE_IDENTITY(): the identity the session's last INSERT drew (numeric, as in T-SQL).
CREATE OR REPLACE FUNCTION tsql.scope_identity() RETURNS numeric LANGUAGE sql VOLATILE AS 'SELECT lastval()::numeric';
CREATE OR REPLACE FUNCTION tsql.square(double precision) RETURNS double precision LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT $1 * $1';
CREATE OR REPLACE FUNCTION tsql.log(double precision) RETURNS double precision LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT ln($1)';
CREATE OR REPLACE FUNCTION tsql.log(numeric) RETURNS numeric LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT ln($1)';
CREATE OR REPLACE FUNCTION tsql.round(double precision, integer) RETURNS double precision LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT round($1::numeric, $2)::double precision';
CREATE OR REPLACE FUNCTION tsql.round(numeric, integer, integer) RETURNS numeric LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT CASE WHEN $3 <> 0 THEN trunc($1, $2) ELSE round($1, $2) END';

-- LIKE pattern (T-SQL, with [..] classes) → anchored regular expression, for patterns known only at run time
CREATE OR REPLACE FUNCTION tsql.like_desen(desen text) RETURNS text LANGUAGE plpgsql IMMUTABLE PARALLEL SAFE AS $$
DECLARE
  r text := '^'; i integer := 1; n integer := length(desen); c text; k integer; ic text;
BEGIN
  IF desen IS NULL THEN RETURN NULL; END IF;
  WHILE i <= n LOOP
    c := substr(desen, i, 1);
    IF c = '%' THEN r := r || '.*';
    ELSIF c = '_' THEN r := r || '.';
    ELSIF c = '[' THEN
      k := strpos(substr(desen, i + 2), ']');
      IF k = 0 THEN r := r || '\['; ELSE
        ic := substr(desen, i + 1, k);
        r := r || '[' || CASE WHEN left(ic, 1) = '^' THEN '^' || regexp_replace(substr(ic, 2), '([\\\[\]])', '\\\1', 'g')
                              ELSE regexp_replace(ic, '([\\\[\]])', '\\\1', 'g') END || ']';
        i := i + k + 1;
      END IF;
    ELSIF strpos('\.^$|?*+()[]{}', c) > 0 THEN r := r || '\' || c;
    ELSE r := r || c;
    END IF;
    i := i + 1;
  END LOOP;
  RETURN r || '$';
END $$;

-- ---------------------------------------------------------------- date and time
CREATE OR REPLACE FUNCTION tsql.getdate() RETURNS timestamp LANGUAGE sql STABLE PARALLEL SAFE AS 'SELECT localtimestamp(3)';
CREATE OR REPLACE FUNCTION tsql.getutcdate() RETURNS timestamp LANGUAGE sql STABLE PARALLEL SAFE AS $$ SELECT (now() AT TIME ZONE 'UTC')::timestamp(3) $$;
CREATE OR REPLACE FUNCTION tsql.sysdatetime() RETURNS timestamp LANGUAGE sql STABLE PARALLEL SAFE AS 'SELECT localtimestamp';
CREATE OR REPLACE FUNCTION tsql.sysutcdatetime() RETURNS timestamp LANGUAGE sql STABLE PARALLEL SAFE AS $$ SELECT (now() AT TIME ZONE 'UTC')::timestamp $$;
CREATE OR REPLACE FUNCTION tsql.sysdatetimeoffset() RETURNS timestamptz LANGUAGE sql STABLE PARALLEL SAFE AS 'SELECT now()';

-- date part names and abbreviations → one spelling
CREATE OR REPLACE FUNCTION tsql._parca(p text) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE lower(trim(p))
    WHEN 'year' THEN 'year' WHEN 'yy' THEN 'year' WHEN 'yyyy' THEN 'year'
    WHEN 'quarter' THEN 'quarter' WHEN 'qq' THEN 'quarter' WHEN 'q' THEN 'quarter'
    WHEN 'month' THEN 'month' WHEN 'mm' THEN 'month' WHEN 'm' THEN 'month'
    WHEN 'dayofyear' THEN 'dayofyear' WHEN 'dy' THEN 'dayofyear' WHEN 'y' THEN 'dayofyear'
    WHEN 'day' THEN 'day' WHEN 'dd' THEN 'day' WHEN 'd' THEN 'day'
    WHEN 'week' THEN 'week' WHEN 'wk' THEN 'week' WHEN 'ww' THEN 'week'
    WHEN 'weekday' THEN 'weekday' WHEN 'dw' THEN 'weekday' WHEN 'w' THEN 'weekday'
    WHEN 'hour' THEN 'hour' WHEN 'hh' THEN 'hour'
    WHEN 'minute' THEN 'minute' WHEN 'mi' THEN 'minute' WHEN 'n' THEN 'minute'
    WHEN 'second' THEN 'second' WHEN 'ss' THEN 'second' WHEN 's' THEN 'second'
    WHEN 'millisecond' THEN 'millisecond' WHEN 'ms' THEN 'millisecond'
    WHEN 'microsecond' THEN 'microsecond' WHEN 'mcs' THEN 'microsecond'
    WHEN 'nanosecond' THEN 'nanosecond' WHEN 'ns' THEN 'nanosecond'
    WHEN 'iso_week' THEN 'iso_week' WHEN 'isowk' THEN 'iso_week' WHEN 'isoww' THEN 'iso_week'
    WHEN 'tzoffset' THEN 'tzoffset' WHEN 'tz' THEN 'tzoffset'
    ELSE tsql._hata(format('''%s'' is not a recognized datepart option.', p), 155) END $$;

CREATE OR REPLACE FUNCTION tsql.dateadd(parca text, sayi integer, tarih timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE tsql._parca(parca)
    WHEN 'year' THEN tarih + make_interval(years => sayi)
    WHEN 'quarter' THEN tarih + make_interval(months => 3 * sayi)
    WHEN 'month' THEN tarih + make_interval(months => sayi)
    WHEN 'dayofyear' THEN tarih + make_interval(days => sayi)
    WHEN 'day' THEN tarih + make_interval(days => sayi)
    WHEN 'weekday' THEN tarih + make_interval(days => sayi)
    WHEN 'week' THEN tarih + make_interval(weeks => sayi)
    WHEN 'hour' THEN tarih + make_interval(hours => sayi)
    WHEN 'minute' THEN tarih + make_interval(mins => sayi)
    WHEN 'second' THEN tarih + make_interval(secs => sayi)
    WHEN 'millisecond' THEN tarih + sayi * interval '1 millisecond'
    WHEN 'microsecond' THEN tarih + sayi * interval '1 microsecond'
    WHEN 'nanosecond' THEN tarih + (sayi / 1000) * interval '1 microsecond'
    ELSE tsql._hata(format('The datepart %s is not supported by date function dateadd.', parca), 9810)::timestamp END $$;
CREATE OR REPLACE FUNCTION tsql.dateadd(parca text, sayi integer, tarih date) RETURNS date LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE WHEN tsql._parca(parca) IN ('hour', 'minute', 'second', 'millisecond', 'microsecond', 'nanosecond')
              THEN tsql._hata(format('The datepart %s is not supported by date function dateadd for data type date.', parca), 9810)::date
              ELSE tsql.dateadd(parca, sayi, tarih::timestamp)::date END $$;
CREATE OR REPLACE FUNCTION tsql.dateadd(parca text, sayi integer, tarih text) RETURNS timestamp LANGUAGE sql STABLE PARALLEL SAFE
  AS 'SELECT tsql.dateadd(parca, sayi, tarih::timestamp)';

-- DATEDIFF counts boundaries crossed (SQL Server semantics), result int
CREATE OR REPLACE FUNCTION tsql._datediff(parca text, a timestamp, b timestamp) RETURNS numeric LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE tsql._parca(parca)
    WHEN 'year' THEN (extract(year FROM b) - extract(year FROM a))
    WHEN 'quarter' THEN (extract(year FROM b) * 4 + extract(quarter FROM b)) - (extract(year FROM a) * 4 + extract(quarter FROM a))
    WHEN 'month' THEN (extract(year FROM b) * 12 + extract(month FROM b)) - (extract(year FROM a) * 12 + extract(month FROM a))
    WHEN 'day' THEN (b::date - a::date)::numeric
    WHEN 'dayofyear' THEN (b::date - a::date)::numeric
    WHEN 'weekday' THEN (b::date - a::date)::numeric
    WHEN 'week' THEN floor((b::date - date '1900-01-07') / 7.0) - floor((a::date - date '1900-01-07') / 7.0)
    WHEN 'hour' THEN floor(extract(epoch FROM b) / 3600) - floor(extract(epoch FROM a) / 3600)
    WHEN 'minute' THEN floor(extract(epoch FROM b) / 60) - floor(extract(epoch FROM a) / 60)
    WHEN 'second' THEN floor(extract(epoch FROM b)) - floor(extract(epoch FROM a))
    WHEN 'millisecond' THEN floor(extract(epoch FROM b) * 1000) - floor(extract(epoch FROM a) * 1000)
    WHEN 'microsecond' THEN floor(extract(epoch FROM b) * 1000000) - floor(extract(epoch FROM a) * 1000000)
    WHEN 'nanosecond' THEN (floor(extract(epoch FROM b) * 1000000) - floor(extract(epoch FROM a) * 1000000)) * 1000
    ELSE tsql._hata(format('The datepart %s is not supported by date function datediff.', parca), 9810)::numeric END $$;
CREATE OR REPLACE FUNCTION tsql.datediff(parca text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT tsql._datediff(parca, a, b)::integer';
CREATE OR REPLACE FUNCTION tsql.datediff_big(parca text, a timestamp, b timestamp) RETURNS bigint LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT tsql._datediff(parca, a, b)::bigint';

CREATE OR REPLACE FUNCTION tsql.datepart(parca text, tarih timestamp) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE tsql._parca(parca)
    WHEN 'year' THEN extract(year FROM tarih)
    WHEN 'quarter' THEN extract(quarter FROM tarih)
    WHEN 'month' THEN extract(month FROM tarih)
    WHEN 'dayofyear' THEN extract(doy FROM tarih)
    WHEN 'day' THEN extract(day FROM tarih)
    WHEN 'week' THEN floor((extract(doy FROM tarih) + extract(dow FROM date_trunc('year', tarih)) - 1) / 7) + 1
    WHEN 'weekday' THEN extract(dow FROM tarih) + 1
    WHEN 'hour' THEN extract(hour FROM tarih)
    WHEN 'minute' THEN extract(minute FROM tarih)
    WHEN 'second' THEN floor(extract(second FROM tarih))
    WHEN 'millisecond' THEN floor(extract(milliseconds FROM tarih))::integer % 1000
    WHEN 'microsecond' THEN floor(extract(microseconds FROM tarih))::integer % 1000000
    WHEN 'nanosecond' THEN (floor(extract(microseconds FROM tarih))::integer % 1000000) * 1000
    WHEN 'iso_week' THEN extract(week FROM tarih)
    WHEN 'tzoffset' THEN 0
    END::integer $$;
CREATE OR REPLACE FUNCTION tsql.datename(parca text, tarih timestamp) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE tsql._parca(parca)
    WHEN 'month' THEN to_char(tarih, 'FMMonth')
    WHEN 'weekday' THEN to_char(tarih, 'FMDay')
    ELSE tsql.datepart(parca, tarih)::text END $$;
CREATE OR REPLACE FUNCTION tsql.year(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT extract(year FROM $1)::integer';
CREATE OR REPLACE FUNCTION tsql.month(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT extract(month FROM $1)::integer';
CREATE OR REPLACE FUNCTION tsql.day(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT extract(day FROM $1)::integer';
CREATE OR REPLACE FUNCTION tsql.eomonth(timestamp, integer DEFAULT 0) RETURNS date LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT (date_trunc('month', $1) + make_interval(months => coalesce($2, 0) + 1) - interval '1 day')::date $$;
CREATE OR REPLACE FUNCTION tsql.datefromparts(integer, integer, integer) RETURNS date LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT make_date($1, $2, $3)';

-- ---------------------------------------------------------------- CONVERT / CAST to and from text
-- tsql.convert_metin(x, style): the text SQL Server makes of x (CONVERT(varchar, x, style), CAST(x AS varchar)).
CREATE OR REPLACE FUNCTION tsql.convert_metin(d timestamp, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE coalesce(stil, 0)
    WHEN 0 THEN to_char(d, 'Mon') || ' ' || lpad(extract(day FROM d)::text, 2, ' ') || ' ' || to_char(d, 'YYYY') || ' '
                || lpad(to_char(d, 'FMHH12:MI'), 5, ' ') || to_char(d, 'AM')
    WHEN 100 THEN tsql.convert_metin(d, 0)
    WHEN 1 THEN to_char(d, 'MM/DD/YY') WHEN 101 THEN to_char(d, 'MM/DD/YYYY')
    WHEN 2 THEN to_char(d, 'YY.MM.DD') WHEN 102 THEN to_char(d, 'YYYY.MM.DD')
    WHEN 3 THEN to_char(d, 'DD/MM/YY') WHEN 103 THEN to_char(d, 'DD/MM/YYYY')
    WHEN 4 THEN to_char(d, 'DD.MM.YY') WHEN 104 THEN to_char(d, 'DD.MM.YYYY')
    WHEN 5 THEN to_char(d, 'DD-MM-YY') WHEN 105 THEN to_char(d, 'DD-MM-YYYY')
    WHEN 6 THEN to_char(d, 'DD Mon YY') WHEN 106 THEN to_char(d, 'DD Mon YYYY')
    WHEN 7 THEN to_char(d, 'Mon DD, YY') WHEN 107 THEN to_char(d, 'Mon DD, YYYY')
    WHEN 8 THEN to_char(d, 'HH24:MI:SS') WHEN 24 THEN to_char(d, 'HH24:MI:SS') WHEN 108 THEN to_char(d, 'HH24:MI:SS')
    WHEN 9 THEN to_char(d, 'Mon DD YYYY HH12:MI:SS:MSAM') WHEN 109 THEN to_char(d, 'Mon DD YYYY HH12:MI:SS:MSAM')
    WHEN 10 THEN to_char(d, 'MM-DD-YY') WHEN 110 THEN to_char(d, 'MM-DD-YYYY')
    WHEN 11 THEN to_char(d, 'YY/MM/DD') WHEN 111 THEN to_char(d, 'YYYY/MM/DD')
    WHEN 12 THEN to_char(d, 'YYMMDD') WHEN 112 THEN to_char(d, 'YYYYMMDD')
    WHEN 13 THEN to_char(d, 'DD Mon YYYY HH24:MI:SS:MS') WHEN 113 THEN to_char(d, 'DD Mon YYYY HH24:MI:SS:MS')
    WHEN 14 THEN to_char(d, 'HH24:MI:SS:MS') WHEN 114 THEN to_char(d, 'HH24:MI:SS:MS')
    WHEN 20 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS') WHEN 120 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS')
    WHEN 21 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS') WHEN 25 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS')
    WHEN 121 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS')
    WHEN 23 THEN to_char(d, 'YYYY-MM-DD')
    WHEN 126 THEN to_char(d, 'YYYY-MM-DD"T"HH24:MI:SS') || CASE WHEN extract(milliseconds FROM d)::numeric % 1000 = 0 THEN '' ELSE to_char(d, '.MS') END
    WHEN 127 THEN to_char(d, 'YYYY-MM-DD"T"HH24:MI:SS') || CASE WHEN extract(milliseconds FROM d)::numeric % 1000 = 0 THEN '' ELSE to_char(d, '.MS') END
    WHEN 130 THEN to_char(d, 'DD Mon YYYY HH12:MI:SS:MSAM') WHEN 131 THEN to_char(d, 'DD/MM/YYYY HH12:MI:SS:MSAM')
    ELSE tsql._hata(format('%s is not a valid style number when converting from datetime to a character string.', stil), 281) END $$;
CREATE OR REPLACE FUNCTION tsql.convert_metin(d date, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE WHEN coalesce(stil, 0) IN (0, 20, 21, 23, 120, 121, 126, 127) THEN to_char(d, 'YYYY-MM-DD')
              WHEN stil IN (8, 24, 108, 14, 114) THEN tsql._hata('Explicit conversion from data type date to the requested style is not allowed.', 529)
              ELSE tsql.convert_metin(d::timestamp, stil) END $$;
CREATE OR REPLACE FUNCTION tsql.convert_metin(d timestamptz, stil integer) RETURNS text LANGUAGE sql STABLE PARALLEL SAFE
  AS 'SELECT tsql.convert_metin(d::timestamp, stil)';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x text, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT x';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x integer, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT x::text';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x bigint, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT x::text';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x smallint, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT x::text';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x numeric, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT x::text';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x boolean, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT CASE WHEN x THEN '1' WHEN NOT x THEN '0' END $$;
CREATE OR REPLACE FUNCTION tsql.convert_metin(x uuid, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS 'SELECT upper(x::text)';
CREATE OR REPLACE FUNCTION tsql.convert_metin(x bytea, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT CASE WHEN coalesce(stil, 0) IN (1, 2) THEN CASE WHEN stil = 1 THEN '0x' ELSE '' END || upper(encode(x, 'hex')) ELSE convert_from(x, 'UTF8') END $$;
-- float: style 0 = at most 6 significant digits, scientific notation outside 1e-4 .. 1e6 (1.23457e+006)
CREATE OR REPLACE FUNCTION tsql.convert_metin(x double precision, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE AS $$
  SELECT CASE
    WHEN x IS NULL THEN NULL
    WHEN coalesce(stil, 0) <> 0 THEN x::text
    WHEN x = 0 THEN '0'
    WHEN floor(pg_catalog.log(abs(x)::numeric)) BETWEEN -4 AND 5 THEN
      rtrim(rtrim(round(x::numeric, (5 - floor(pg_catalog.log(abs(x)::numeric)))::integer)::text, '0'), '.')
    ELSE
      rtrim(rtrim(round((x / 10 ^ floor(pg_catalog.log(abs(x)::numeric)))::numeric, 5)::text, '0'), '.')
      || 'e' || CASE WHEN floor(pg_catalog.log(abs(x)::numeric)) < 0 THEN '-' ELSE '+' END
      || lpad(abs(floor(pg_catalog.log(abs(x)::numeric)))::text, 3, '0')
    END $$;
CREATE OR REPLACE FUNCTION tsql.convert_metin(x real, stil integer) RETURNS text LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS 'SELECT tsql.convert_metin(x::double precision, stil)';
-- text → datetime with a style
CREATE OR REPLACE FUNCTION tsql.convert_tarih(x text, stil integer) RETURNS timestamp LANGUAGE sql STABLE PARALLEL SAFE AS $$
  SELECT CASE
    WHEN x IS NULL THEN NULL
    WHEN x ~ '^\d{4}-\d{2}-\d{2}' OR x ~ '^\d{8}( |$)' THEN x::timestamp
    WHEN stil IN (1, 101) THEN to_timestamp(x, 'MM/DD/YYYY HH24:MI:SS')::timestamp
    WHEN stil IN (3, 103) THEN to_timestamp(x, 'DD/MM/YYYY HH24:MI:SS')::timestamp
    WHEN stil IN (4, 104) THEN to_timestamp(x, 'DD.MM.YYYY HH24:MI:SS')::timestamp
    WHEN stil IN (5, 105) THEN to_timestamp(x, 'DD-MM-YYYY HH24:MI:SS')::timestamp
    WHEN stil IN (10, 110) THEN to_timestamp(x, 'MM-DD-YYYY HH24:MI:SS')::timestamp
    WHEN stil IN (11, 111) THEN to_timestamp(x, 'YYYY/MM/DD HH24:MI:SS')::timestamp
    ELSE x::timestamp END $$;

-- ---------------------------------------------------------------- session, server and security functions
CREATE OR REPLACE FUNCTION tsql.suser_sname() RETURNS text LANGUAGE sql STABLE
  AS $$ SELECT coalesce(nullif(current_setting('tsql.giris', true), ''), session_user::text) $$;
CREATE OR REPLACE FUNCTION tsql.suser_name() RETURNS text LANGUAGE sql STABLE AS 'SELECT tsql.suser_sname()';
CREATE OR REPLACE FUNCTION tsql.original_login() RETURNS text LANGUAGE sql STABLE AS 'SELECT tsql.suser_sname()';
CREATE OR REPLACE FUNCTION tsql.user_name() RETURNS text LANGUAGE sql STABLE AS $$ SELECT 'dbo'::text $$;
CREATE OR REPLACE FUNCTION tsql.host_name() RETURNS text LANGUAGE sql STABLE AS $$ SELECT 'HASTAKABUL'::text $$;
CREATE OR REPLACE FUNCTION tsql.app_name() RETURNS text LANGUAGE sql STABLE AS $$ SELECT current_setting('application_name') $$;
CREATE OR REPLACE FUNCTION tsql.db_name() RETURNS text LANGUAGE sql STABLE AS $$
  SELECT coalesce(nullif(current_setting('tsql.veritabani', true), ''),
                  CASE current_database() WHEN 'sbhastakabul' THEN 'SBHASTAKABUL' WHEN 'ahbs' THEN 'AHBS' ELSE current_database() END) $$;
CREATE OR REPLACE VIEW sys.databases AS
  SELECT v.name::varchar(128) AS name, v.database_id, NULL::bytea AS owner_sid, timestamp '2020-01-01 00:00:00' AS create_date,
         150::smallint AS compatibility_level, 'Turkish_CI_AS'::varchar(128) AS collation_name, 0::smallint AS state,
         'ONLINE'::varchar(60) AS state_desc, false AS is_read_only
  FROM (VALUES ('master', 1), ('tempdb', 2), ('model', 3), ('msdb', 4), ('SBHASTAKABUL', 5), ('AHBS', 6)) v(name, database_id);
CREATE OR REPLACE FUNCTION tsql.db_name(integer) RETURNS text LANGUAGE sql STABLE AS 'SELECT name::text FROM sys.databases WHERE database_id = $1';
CREATE OR REPLACE FUNCTION tsql.db_id() RETURNS integer LANGUAGE sql STABLE AS 'SELECT database_id FROM sys.databases WHERE name = tsql.db_name()';
CREATE OR REPLACE FUNCTION tsql.db_id(text) RETURNS integer LANGUAGE sql STABLE AS 'SELECT database_id FROM sys.databases WHERE name = $1';
CREATE OR REPLACE FUNCTION tsql."@@servername"() RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT 'HASTAKABUL\SQLEXPRESS'::text $$;
CREATE OR REPLACE FUNCTION tsql."@@servicename"() RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT 'SQLEXPRESS'::text $$;
CREATE OR REPLACE FUNCTION tsql."@@version"() RETURNS text LANGUAGE sql IMMUTABLE AS $$
  SELECT 'Microsoft SQL Server 2019 (RTM) - 15.0.2000.5 (X64)   Sep 24 2019 13:48:23   Copyright (C) 2019 Microsoft Corporation  Express Edition (64-bit) on Windows 10 Pro 10.0 <X64> (Build 19045: )'::text $$;
CREATE OR REPLACE FUNCTION tsql."@@spid"() RETURNS smallint LANGUAGE sql STABLE AS 'SELECT (pg_backend_pid() % 32000)::smallint';
CREATE OR REPLACE FUNCTION tsql."@@language"() RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT 'us_english'::text $$;
CREATE OR REPLACE FUNCTION tsql."@@langid"() RETURNS smallint LANGUAGE sql IMMUTABLE AS 'SELECT 0::smallint';
CREATE OR REPLACE FUNCTION tsql."@@datefirst"() RETURNS smallint LANGUAGE sql IMMUTABLE AS 'SELECT 7::smallint';
CREATE OR REPLACE FUNCTION tsql."@@max_precision"() RETURNS smallint LANGUAGE sql IMMUTABLE AS 'SELECT 38::smallint';
CREATE OR REPLACE FUNCTION tsql."@@microsoftversion"() RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT 251658240 + 2000';
CREATE OR REPLACE FUNCTION tsql.serverproperty(ozellik text) RETURNS text LANGUAGE sql STABLE AS $$
  SELECT CASE lower(ozellik)
    WHEN 'servername' THEN 'HASTAKABUL\SQLEXPRESS' WHEN 'machinename' THEN 'HASTAKABUL' WHEN 'instancename' THEN 'SQLEXPRESS'
    WHEN 'edition' THEN 'Express Edition (64-bit)' WHEN 'productversion' THEN '15.0.2000.5' WHEN 'productlevel' THEN 'RTM'
    WHEN 'engineedition' THEN '4' WHEN 'collation' THEN 'Turkish_CI_AS' WHEN 'isintegratedsecurityonly' THEN '0'
    WHEN 'issingleuser' THEN '0' WHEN 'isclustered' THEN '0' END $$;

-- Logins and server roles live in master (master.sql: sys.server_principals, sys.server_role_members,
-- sys.server_permissions). Elsewhere these answer from nothing: NULL / 0.
CREATE OR REPLACE FUNCTION tsql.is_srvrolemember(rol text, giris text DEFAULT NULL) RETURNS integer LANGUAGE plpgsql STABLE AS $$
DECLARE sonuc integer;
BEGIN
  IF to_regclass('sys.server_principals') IS NULL OR to_regclass('sys.server_role_members') IS NULL THEN RETURN NULL; END IF;
  EXECUTE 'SELECT count(*)::integer FROM sys.server_principals WHERE name = $1 AND type = ''R''' INTO sonuc USING rol;
  IF sonuc = 0 THEN RETURN NULL; END IF;
  EXECUTE 'SELECT count(*)::integer FROM sys.server_role_members m
             JOIN sys.server_principals r ON r.principal_id = m.role_principal_id
             JOIN sys.server_principals p ON p.principal_id = m.member_principal_id
            WHERE r.name = $1 AND p.name = $2'
    INTO sonuc USING rol, coalesce(giris, tsql.suser_sname());
  RETURN CASE WHEN sonuc > 0 THEN 1 ELSE 0 END;
END $$;
CREATE OR REPLACE FUNCTION tsql.has_perms_by_name(guvenlik text, sinif text, izin text, alt text DEFAULT NULL, alt_sinif text DEFAULT NULL)
RETURNS integer LANGUAGE plpgsql STABLE AS $$
DECLARE sonuc integer;
BEGIN
  IF izin IS NULL THEN RETURN NULL; END IF;
  IF guvenlik IS NULL AND (sinif IS NULL OR upper(sinif) = 'SERVER') THEN
    IF coalesce(tsql.is_srvrolemember('sysadmin'), 0) = 1 THEN RETURN 1; END IF;
    IF upper(izin) = 'CONNECT SQL' THEN RETURN 1; END IF;
    IF to_regclass('sys.server_permissions') IS NULL THEN RETURN 0; END IF;
    EXECUTE 'SELECT count(*)::integer FROM sys.server_permissions s
               JOIN sys.server_principals p ON p.principal_id = s.grantee_principal_id
              WHERE p.name = $1 AND s.permission_name = $2 AND s.state IN (''G'', ''W'')'
      INTO sonuc USING tsql.suser_sname(), upper(izin);
    RETURN CASE WHEN sonuc > 0 THEN 1 ELSE 0 END;
  END IF;
  RETURN 1;   -- database and object permissions: the session is dbo
END $$;
CREATE OR REPLACE FUNCTION tsql.is_member(rol text) RETURNS integer LANGUAGE sql STABLE
  AS $$ SELECT CASE WHEN lower(rol) IN ('db_owner', 'public') THEN 1 ELSE coalesce(tsql.is_srvrolemember(rol), 0) END $$;
-- ALTER LOGIN [x] ENABLE | DISABLE (the translator sends SELECT tsql.alter_login('x', 'ENABLE'))
CREATE OR REPLACE FUNCTION tsql.alter_login(ad text, islem text) RETURNS void LANGUAGE plpgsql AS $$
DECLARE n integer;
BEGIN
  IF to_regclass('sys.server_principals') IS NULL OR coalesce(tsql.has_perms_by_name(NULL, NULL, 'ALTER ANY LOGIN'), 0) <> 1 THEN
    PERFORM tsql._hata(format('Cannot alter the login ''%s'', because it does not exist or you do not have permission.', ad), 15151);
  END IF;
  IF upper(islem) IN ('ENABLE', 'DISABLE') THEN
    EXECUTE 'UPDATE sys.server_principals SET is_disabled = $1, modify_date = localtimestamp(3) WHERE name = $2 AND type IN (''U'', ''S'', ''G'')'
      USING upper(islem) = 'DISABLE', ad;
  ELSE
    EXECUTE 'UPDATE sys.server_principals SET modify_date = localtimestamp(3) WHERE name = $1 AND type IN (''U'', ''S'', ''G'')' USING ad;
  END IF;
  GET DIAGNOSTICS n = ROW_COUNT;
  IF n = 0 THEN
    PERFORM tsql._hata(format('Cannot alter the login ''%s'', because it does not exist or you do not have permission.', ad), 15151);
  END IF;
END $$;

-- ---------------------------------------------------------------- catalog: SQL Server type of a column
-- Optional override: COMMENT ON COLUMN t.c IS 'tsql:varchar' (or nchar, char, tinyint, money, datetime2, ...); without
-- it varchar/text columns are reported as nvarchar, timestamp as datetime, numeric as decimal.
CREATE OR REPLACE FUNCTION tsql.sutun_turu(typid oid, typmod integer, yorum text,
  OUT ad text, OUT system_type_id integer, OUT user_type_id integer, OUT max_length integer,
  OUT duyarlik integer, OUT olcek integer, OUT karakter_uzunlugu integer)
LANGUAGE plpgsql STABLE PARALLEL SAFE AS $$
DECLARE
  o text := lower(substring(coalesce(yorum, '') FROM '^\s*tsql:\s*([A-Za-z0-9_]+)'));
  n integer := CASE WHEN typmod >= 4 THEN typmod - 4 ELSE -1 END;
  p integer; s integer;
BEGIN
  CASE typid
    WHEN 23 THEN ad := 'int'; system_type_id := 56; max_length := 4; duyarlik := 10; olcek := 0;
    WHEN 20 THEN ad := 'bigint'; system_type_id := 127; max_length := 8; duyarlik := 19; olcek := 0;
    WHEN 21 THEN
      IF o = 'tinyint' THEN ad := 'tinyint'; system_type_id := 48; max_length := 1; duyarlik := 3;
      ELSE ad := 'smallint'; system_type_id := 52; max_length := 2; duyarlik := 5; END IF;
      olcek := 0;
    WHEN 16 THEN ad := 'bit'; system_type_id := 104; max_length := 1; duyarlik := 1; olcek := 0;
    WHEN 1700 THEN
      IF typmod >= 4 THEN p := ((typmod - 4) >> 16) & 65535; s := (typmod - 4) & 65535; ELSE p := 18; s := 0; END IF;
      IF o = 'money' THEN ad := 'money'; system_type_id := 60; max_length := 8; p := 19; s := 4;
      ELSIF o = 'smallmoney' THEN ad := 'smallmoney'; system_type_id := 122; max_length := 4; p := 10; s := 4;
      ELSE
        ad := CASE WHEN o = 'numeric' THEN 'numeric' ELSE 'decimal' END;
        system_type_id := CASE WHEN o = 'numeric' THEN 108 ELSE 106 END;
        max_length := CASE WHEN p <= 9 THEN 5 WHEN p <= 19 THEN 9 WHEN p <= 28 THEN 13 ELSE 17 END;
      END IF;
      duyarlik := p; olcek := s;
    WHEN 701 THEN ad := 'float'; system_type_id := 62; max_length := 8; duyarlik := 53; olcek := 0;
    WHEN 700 THEN ad := 'real'; system_type_id := 59; max_length := 4; duyarlik := 24; olcek := 0;
    WHEN 1114 THEN
      IF o = 'datetime2' THEN ad := 'datetime2'; system_type_id := 42; max_length := 8; duyarlik := 27; olcek := 7;
      ELSIF o = 'smalldatetime' THEN ad := 'smalldatetime'; system_type_id := 58; max_length := 4; duyarlik := 16; olcek := 0;
      ELSE ad := 'datetime'; system_type_id := 61; max_length := 8; duyarlik := 23; olcek := 3; END IF;
    WHEN 1184 THEN ad := 'datetimeoffset'; system_type_id := 43; max_length := 10; duyarlik := 34; olcek := 7;
    WHEN 1082 THEN ad := 'date'; system_type_id := 40; max_length := 3; duyarlik := 10; olcek := 0;
    WHEN 1083 THEN ad := 'time'; system_type_id := 41; max_length := 5; duyarlik := 16; olcek := 7;
    WHEN 1043, 25, 1042 THEN
      IF typid = 25 THEN n := -1; END IF;
      IF o IS NULL THEN o := CASE WHEN typid = 1042 THEN 'char' ELSE 'nvarchar' END; END IF;
      CASE o
        WHEN 'varchar' THEN ad := 'varchar'; system_type_id := 167; max_length := n;
        WHEN 'char' THEN ad := 'char'; system_type_id := 175; max_length := n;
        WHEN 'nchar' THEN ad := 'nchar'; system_type_id := 239; max_length := CASE WHEN n < 0 THEN -1 ELSE 2 * n END;
        WHEN 'text' THEN ad := 'text'; system_type_id := 35; max_length := 16; n := 1073741823; karakter_uzunlugu := 2147483647;
        WHEN 'ntext' THEN ad := 'ntext'; system_type_id := 99; max_length := 16; n := 536870911;
        WHEN 'xml' THEN ad := 'xml'; system_type_id := 241; max_length := -1;
        WHEN 'sysname' THEN ad := 'sysname'; system_type_id := 231; user_type_id := 256; max_length := 256; n := 128;
        ELSE ad := 'nvarchar'; system_type_id := 231; max_length := CASE WHEN n < 0 THEN -1 ELSE 2 * n END;
      END CASE;
      duyarlik := 0; olcek := 0;
      karakter_uzunlugu := coalesce(karakter_uzunlugu, n);
    WHEN 17 THEN
      ad := CASE WHEN o IN ('binary', 'image', 'timestamp') THEN o ELSE 'varbinary' END;
      system_type_id := CASE ad WHEN 'binary' THEN 173 WHEN 'image' THEN 34 WHEN 'timestamp' THEN 189 ELSE 165 END;
      max_length := CASE ad WHEN 'image' THEN 16 WHEN 'timestamp' THEN 8 ELSE -1 END; duyarlik := 0; olcek := 0;
      karakter_uzunlugu := max_length;
    WHEN 2950 THEN ad := 'uniqueidentifier'; system_type_id := 36; max_length := 16; duyarlik := 0; olcek := 0;
    ELSE ad := 'sql_variant'; system_type_id := 98; max_length := 8016; duyarlik := 0; olcek := 0;
  END CASE;
  user_type_id := coalesce(user_type_id, system_type_id);
END $$;

-- the user schemas shown to SQL Server clients (dbo is schema_id 1)
CREATE OR REPLACE FUNCTION tsql.sema_kimligi(oid) RETURNS integer LANGUAGE sql STABLE PARALLEL SAFE
  AS $$ SELECT CASE WHEN n.nspname = 'dbo' THEN 1 ELSE n.oid::bigint::integer END FROM pg_namespace n WHERE n.oid = $1 $$;
CREATE OR REPLACE FUNCTION tsql.kullanici_semasi(ad name) RETURNS boolean LANGUAGE sql IMMUTABLE PARALLEL SAFE
  AS $$ SELECT ad::text NOT IN ('pg_catalog', 'information_schema', 'tsql', 'sys', 'tsql_information_schema', 'pg_toast', 'public')
               AND ad::text !~ '^pg_' $$;
CREATE OR REPLACE FUNCTION tsql.satir_sayisi(tablo oid) RETURNS bigint LANGUAGE plpgsql STABLE AS $$
DECLARE n bigint;
BEGIN
  EXECUTE format('SELECT count(*)::bigint FROM %s', tablo::regclass) INTO n;
  RETURN n;
EXCEPTION WHEN OTHERS THEN RETURN 0;
END $$;

-- OBJECT_ID(N'dbo.X' | '[dbo].[X]' | 'X' | 'db.dbo.X' [, N'U'|'V'|...]) → the table's oid as int
CREATE OR REPLACE FUNCTION tsql.object_id(ad text, tur text DEFAULT NULL) RETURNS integer LANGUAGE plpgsql STABLE AS $$
DECLARE
  parcalar text[] := ARRAY[]::text[]; cari text := ''; i integer := 1; n integer; c text; kapa text;
  sema text; tablo text; sonuc oid;
BEGIN
  IF ad IS NULL THEN RETURN NULL; END IF;
  ad := trim(ad); n := length(ad);
  WHILE i <= n LOOP
    c := substr(ad, i, 1);
    IF c IN ('[', '"') THEN
      kapa := CASE c WHEN '[' THEN ']' ELSE '"' END;
      i := i + 1;
      WHILE i <= n LOOP
        c := substr(ad, i, 1);
        IF c = kapa THEN
          IF substr(ad, i + 1, 1) = kapa THEN cari := cari || kapa; i := i + 2; CONTINUE; END IF;
          EXIT;
        END IF;
        cari := cari || c; i := i + 1;
      END LOOP;
    ELSIF c = '.' THEN parcalar := parcalar || cari; cari := '';
    ELSE cari := cari || c;
    END IF;
    i := i + 1;
  END LOOP;
  parcalar := parcalar || cari;
  n := array_length(parcalar, 1);
  IF n > 3 OR left(parcalar[n], 1) = '#' THEN RETURN NULL; END IF;
  IF n = 3 AND parcalar[1] <> '' AND parcalar[1] <> tsql.db_name() THEN RETURN NULL; END IF;
  tablo := lower(trim(parcalar[n]));
  sema := CASE WHEN n >= 2 THEN lower(trim(parcalar[n - 1])) ELSE '' END;
  IF sema = '' THEN sema := 'dbo'; END IF;
  SELECT c2.oid INTO sonuc FROM pg_class c2 JOIN pg_namespace s ON s.oid = c2.relnamespace
   WHERE s.nspname::text OPERATOR(pg_catalog.=) sema AND lower(c2.relname::text) OPERATOR(pg_catalog.=) tablo
     AND c2.relkind = ANY (CASE upper(trim(coalesce(tur, '')))
                             WHEN '' THEN ARRAY['r', 'p', 'v', 'm']::"char"[]
                             WHEN 'U' THEN ARRAY['r', 'p']::"char"[]
                             WHEN 'V' THEN ARRAY['v', 'm']::"char"[]
                             ELSE ARRAY[]::"char"[] END)
   LIMIT 1;
  RETURN sonuc::bigint::integer;
END $$;
CREATE OR REPLACE FUNCTION tsql.object_name(integer, integer DEFAULT NULL) RETURNS text LANGUAGE sql STABLE
  AS 'SELECT upper(relname::text) FROM pg_class WHERE oid = $1::bigint::oid';
CREATE OR REPLACE FUNCTION tsql.schema_name(integer DEFAULT 1) RETURNS text LANGUAGE sql STABLE
  AS $$ SELECT CASE WHEN $1 = 1 THEN 'dbo' ELSE (SELECT nspname::text FROM pg_namespace WHERE oid = $1::bigint::oid) END $$;
CREATE OR REPLACE FUNCTION tsql.schema_id(text DEFAULT 'dbo') RETURNS integer LANGUAGE sql STABLE
  AS $$ SELECT tsql.sema_kimligi(oid) FROM pg_namespace WHERE nspname::text OPERATOR(pg_catalog.=) lower($1) $$;

-- ---------------------------------------------------------------- sys.* catalog views (SQL Server names and types)
CREATE OR REPLACE VIEW sys.schemas AS
  SELECT n.nspname::varchar(128) AS name, tsql.sema_kimligi(n.oid) AS schema_id, 1 AS principal_id
  FROM pg_namespace n WHERE tsql.kullanici_semasi(n.nspname)
  UNION ALL SELECT 'sys'::varchar(128), 4, 4
  UNION ALL SELECT 'INFORMATION_SCHEMA'::varchar(128), 3, 3
  UNION ALL SELECT 'guest'::varchar(128), 2, 2;

CREATE OR REPLACE VIEW sys.objects AS
  SELECT upper(c.relname::text)::varchar(128) AS name, c.oid::bigint::integer AS object_id, NULL::integer AS principal_id,
         tsql.sema_kimligi(c.relnamespace) AS schema_id, 0 AS parent_object_id,
         (CASE WHEN c.relkind IN ('r', 'p') THEN 'U ' ELSE 'V ' END)::char(2) AS type,
         (CASE WHEN c.relkind IN ('r', 'p') THEN 'USER_TABLE' ELSE 'VIEW' END)::varchar(60) AS type_desc,
         timestamp '2020-01-01 00:00:00' AS create_date, timestamp '2020-01-01 00:00:00' AS modify_date,
         false AS is_ms_shipped, false AS is_published, false AS is_schema_published
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind IN ('r', 'p', 'v', 'm') AND tsql.kullanici_semasi(n.nspname);

CREATE OR REPLACE VIEW sys.tables AS
  SELECT o.name, o.object_id, o.principal_id, o.schema_id, o.parent_object_id, o.type, o.type_desc, o.create_date,
         o.modify_date, o.is_ms_shipped, o.is_published, o.is_schema_published, 0 AS lob_data_space_id,
         NULL::integer AS filestream_data_space_id, 0 AS max_column_id_used, false AS lock_on_bulk_load,
         true AS uses_ansi_nulls, false AS is_replicated, false AS has_replication_filter, false AS is_merge_published,
         false AS is_sync_tran_subscribed, false AS has_unchecked_assembly_data, 0 AS text_in_row_limit,
         false AS large_value_types_out_of_row, false AS is_tracked_by_cdc, 0::smallint AS lock_escalation,
         'TABLE'::varchar(60) AS lock_escalation_desc, false AS is_filetable, false AS is_memory_optimized,
         0::smallint AS durability, 'SCHEMA_AND_DATA'::varchar(60) AS durability_desc, 0::smallint AS temporal_type,
         'NON_TEMPORAL_TABLE'::varchar(60) AS temporal_type_desc, false AS is_external
  FROM sys.objects o WHERE o.type = 'U ';

CREATE OR REPLACE VIEW sys.views AS
  SELECT o.name, o.object_id, o.principal_id, o.schema_id, o.parent_object_id, o.type, o.type_desc, o.create_date,
         o.modify_date, o.is_ms_shipped, o.is_published, o.is_schema_published
  FROM sys.objects o WHERE o.type = 'V ';

CREATE OR REPLACE VIEW sys.columns AS
  SELECT a.attrelid::bigint::integer AS object_id, upper(a.attname::text)::varchar(128) AS name, a.attnum::integer AS column_id,
         t.system_type_id::smallint AS system_type_id, t.user_type_id, t.max_length::smallint AS max_length,
         t.duyarlik::smallint AS precision, t.olcek::smallint AS scale,
         (CASE WHEN t.system_type_id IN (35, 99, 167, 175, 231, 239) THEN 'Turkish_CI_AS' END)::varchar(128) AS collation_name,
         NOT a.attnotnull AS is_nullable, false AS is_ansi_padded, false AS is_rowguidcol,
         (a.attidentity <> '' OR coalesce(pg_get_expr(d.adbin, d.adrelid), '') LIKE 'nextval(%') AS is_identity,
         (a.attgenerated <> '') AS is_computed, false AS is_filestream, false AS is_replicated, false AS is_non_sql_subscribed,
         false AS is_merge_published, false AS is_dts_replicated, false AS is_xml_document, 0 AS xml_collection_id,
         0 AS default_object_id, 0 AS rule_object_id, false AS is_sparse, false AS is_column_set
  FROM pg_attribute a
  JOIN pg_class c ON c.oid = a.attrelid
  JOIN pg_namespace n ON n.oid = c.relnamespace
  LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
  CROSS JOIN LATERAL tsql.sutun_turu(a.atttypid, a.atttypmod, col_description(a.attrelid, a.attnum)) t
  WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'p', 'v', 'm') AND tsql.kullanici_semasi(n.nspname);

CREATE OR REPLACE VIEW sys.types AS
  SELECT v.name::varchar(128) AS name, v.system_type_id::smallint AS system_type_id, v.user_type_id, 4 AS schema_id,
         NULL::integer AS principal_id, v.max_length::smallint AS max_length, v.prec::smallint AS precision, v.scale::smallint AS scale,
         (CASE WHEN v.system_type_id IN (35, 99, 167, 175, 231, 239) THEN 'Turkish_CI_AS' END)::varchar(128) AS collation_name,
         true AS is_nullable, false AS is_user_defined, false AS is_assembly_type, 0 AS default_object_id, 0 AS rule_object_id,
         false AS is_table_type
  FROM (VALUES ('image', 34, 34, 16, 0, 0), ('text', 35, 35, 16, 0, 0), ('uniqueidentifier', 36, 36, 16, 0, 0),
               ('date', 40, 40, 3, 10, 0), ('time', 41, 41, 5, 16, 7), ('datetime2', 42, 42, 8, 27, 7),
               ('datetimeoffset', 43, 43, 10, 34, 7), ('tinyint', 48, 48, 1, 3, 0), ('smallint', 52, 52, 2, 5, 0),
               ('int', 56, 56, 4, 10, 0), ('smalldatetime', 58, 58, 4, 16, 0), ('real', 59, 59, 4, 24, 0),
               ('money', 60, 60, 8, 19, 4), ('datetime', 61, 61, 8, 23, 3), ('float', 62, 62, 8, 53, 0),
               ('sql_variant', 98, 98, 8016, 0, 0), ('ntext', 99, 99, 16, 0, 0), ('bit', 104, 104, 1, 1, 0),
               ('decimal', 106, 106, 17, 38, 38), ('numeric', 108, 108, 17, 38, 38), ('smallmoney', 122, 122, 4, 10, 4),
               ('bigint', 127, 127, 8, 19, 0), ('hierarchyid', 240, 128, 892, 0, 0), ('geometry', 240, 129, -1, 0, 0),
               ('geography', 240, 130, -1, 0, 0), ('varbinary', 165, 165, 8000, 0, 0), ('varchar', 167, 167, 8000, 0, 0),
               ('binary', 173, 173, 8000, 0, 0), ('char', 175, 175, 8000, 0, 0), ('timestamp', 189, 189, 8, 0, 0),
               ('nvarchar', 231, 231, 8000, 0, 0), ('nchar', 239, 239, 8000, 0, 0), ('xml', 241, 241, -1, 0, 0),
               ('sysname', 231, 256, 256, 0, 0)) v(name, system_type_id, user_type_id, max_length, prec, scale);

-- indexes: the primary key is the clustered index (index_id 1); a table without one is a heap (index_id 0)
CREATE OR REPLACE VIEW tsql.indeksler AS
  SELECT i.indrelid, i.indexrelid, i.indisprimary, i.indisunique,
         (row_number() OVER (PARTITION BY i.indrelid ORDER BY i.indisprimary DESC, i.indexrelid)
          + CASE WHEN EXISTS (SELECT 1 FROM pg_index p WHERE p.indrelid = i.indrelid AND p.indisprimary) THEN 0 ELSE 1 END)::integer AS index_id
  FROM pg_index i JOIN pg_class c ON c.oid = i.indrelid JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind IN ('r', 'p') AND tsql.kullanici_semasi(n.nspname);

CREATE OR REPLACE VIEW sys.indexes AS
  SELECT x.indrelid::bigint::integer AS object_id, upper(ic.relname::text)::varchar(128) AS name, x.index_id,
         (CASE WHEN x.indisprimary THEN 1 ELSE 2 END)::smallint AS type,
         (CASE WHEN x.indisprimary THEN 'CLUSTERED' ELSE 'NONCLUSTERED' END)::varchar(60) AS type_desc,
         x.indisunique AS is_unique, 1 AS data_space_id, false AS ignore_dup_key, x.indisprimary AS is_primary_key,
         EXISTS (SELECT 1 FROM pg_constraint k WHERE k.conindid = x.indexrelid AND k.contype = 'u') AS is_unique_constraint,
         0::smallint AS fill_factor, false AS is_padded, false AS is_disabled, false AS is_hypothetical, false AS is_ignored_in_optimization,
         true AS allow_row_locks, true AS allow_page_locks, false AS has_filter, NULL::text AS filter_definition
  FROM tsql.indeksler x JOIN pg_class ic ON ic.oid = x.indexrelid
  UNION ALL
  SELECT t.object_id, NULL::varchar(128), 0, 0::smallint, 'HEAP'::varchar(60), false, 1, false, false, false, 0::smallint, false, false, false, false,
         true, true, false, NULL::text
  FROM sys.tables t
  WHERE NOT EXISTS (SELECT 1 FROM pg_index p WHERE p.indrelid = t.object_id::bigint::oid AND p.indisprimary);

CREATE OR REPLACE VIEW sys.index_columns AS
  SELECT x.indrelid::bigint::integer AS object_id, x.index_id, (k.n + 1)::integer AS index_column_id,
         i.indkey[k.n]::integer AS column_id,
         (CASE WHEN k.n < i.indnkeyatts THEN k.n + 1 ELSE 0 END)::smallint AS key_ordinal,
         0::smallint AS partition_ordinal,
         ((i.indoption[k.n] & 1) = 1 AND k.n < i.indnkeyatts) AS is_descending_key,
         (k.n >= i.indnkeyatts) AS is_included_column
  FROM tsql.indeksler x
  JOIN pg_index i ON i.indexrelid = x.indexrelid
  CROSS JOIN LATERAL generate_series(0, i.indnatts - 1) AS k(n)
  WHERE i.indkey[k.n] > 0;

CREATE OR REPLACE VIEW sys.partitions AS
  SELECT (i.object_id::bigint * 1000 + i.index_id) AS partition_id, i.object_id, i.index_id, 1 AS partition_number,
         (i.object_id::bigint * 1000 + i.index_id) AS hobt_id, tsql.satir_sayisi(i.object_id::bigint::oid) AS rows,
         0::smallint AS filestream_filegroup_id, 0::smallint AS data_compression, 'NONE'::varchar(60) AS data_compression_desc
  FROM sys.indexes i;

-- ---------------------------------------------------------------- INFORMATION_SCHEMA (SQL Server values)
CREATE OR REPLACE VIEW tsql_information_schema.columns AS
  SELECT tsql.db_name()::varchar(128) AS table_catalog, n.nspname::varchar(128) AS table_schema,
         upper(c.relname::text)::varchar(128) AS table_name, upper(a.attname::text)::varchar(128) AS column_name,
         (row_number() OVER (PARTITION BY a.attrelid ORDER BY a.attnum))::integer AS ordinal_position,
         CASE WHEN d.adbin IS NOT NULL THEN '(' || pg_get_expr(d.adbin, d.adrelid) || ')' END::varchar(4000) AS column_default,
         (CASE WHEN a.attnotnull THEN 'NO' ELSE 'YES' END)::varchar(3) AS is_nullable,
         t.ad::varchar(128) AS data_type,
         CASE WHEN t.system_type_id IN (35, 99, 167, 175, 231, 239, 241, 165, 173, 34) THEN t.karakter_uzunlugu END AS character_maximum_length,
         CASE WHEN t.system_type_id IN (35, 99, 167, 175, 231, 239, 241, 165, 173, 34) THEN t.max_length END AS character_octet_length,
         CASE WHEN t.system_type_id IN (48, 52, 56, 127, 106, 108, 60, 122, 62, 59) THEN t.duyarlik END::smallint AS numeric_precision,
         CASE WHEN t.system_type_id IN (62, 59) THEN 2 WHEN t.system_type_id IN (48, 52, 56, 127, 106, 108, 60, 122) THEN 10 END::smallint AS numeric_precision_radix,
         CASE WHEN t.system_type_id IN (48, 52, 56, 127, 106, 108, 60, 122) THEN t.olcek END AS numeric_scale,
         CASE WHEN t.system_type_id IN (40, 41, 42, 43, 58, 61) THEN CASE t.system_type_id WHEN 40 THEN 0 WHEN 58 THEN 0 ELSE t.olcek END END::smallint AS datetime_precision,
         NULL::varchar(128) AS character_set_catalog, NULL::varchar(128) AS character_set_schema,
         CASE WHEN t.system_type_id IN (99, 231, 239) THEN 'UNICODE' WHEN t.system_type_id IN (35, 167, 175) THEN 'iso_1' END::varchar(128) AS character_set_name,
         NULL::varchar(128) AS collation_catalog, NULL::varchar(128) AS collation_schema,
         CASE WHEN t.system_type_id IN (35, 99, 167, 175, 231, 239) THEN 'Turkish_CI_AS' END::varchar(128) AS collation_name,
         NULL::varchar(128) AS domain_catalog, NULL::varchar(128) AS domain_schema, NULL::varchar(128) AS domain_name
  FROM pg_attribute a
  JOIN pg_class c ON c.oid = a.attrelid
  JOIN pg_namespace n ON n.oid = c.relnamespace
  LEFT JOIN pg_attrdef d ON d.adrelid = a.attrelid AND d.adnum = a.attnum
  CROSS JOIN LATERAL tsql.sutun_turu(a.atttypid, a.atttypmod, col_description(a.attrelid, a.attnum)) t
  WHERE a.attnum > 0 AND NOT a.attisdropped AND c.relkind IN ('r', 'p', 'v', 'm') AND tsql.kullanici_semasi(n.nspname);

CREATE OR REPLACE VIEW tsql_information_schema.tables AS
  SELECT tsql.db_name()::varchar(128) AS table_catalog, n.nspname::varchar(128) AS table_schema,
         upper(c.relname::text)::varchar(128) AS table_name,
         (CASE WHEN c.relkind IN ('r', 'p') THEN 'BASE TABLE' ELSE 'VIEW' END)::varchar(10) AS table_type
  FROM pg_class c JOIN pg_namespace n ON n.oid = c.relnamespace
  WHERE c.relkind IN ('r', 'p', 'v', 'm') AND tsql.kullanici_semasi(n.nspname);

CREATE OR REPLACE VIEW tsql_information_schema.schemata AS
  SELECT tsql.db_name()::varchar(128) AS catalog_name, s.name AS schema_name, 'dbo'::varchar(128) AS schema_owner
  FROM sys.schemas s;
