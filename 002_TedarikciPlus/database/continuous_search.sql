-- The shared search learning of direct mode (PostgresSearchMemory), at schema version 7.
-- Each installation connects with its own role; a tenant's rows default to that role.

CREATE SCHEMA IF NOT EXISTS continuous_search;

CREATE TABLE continuous_search.schema_version (version int PRIMARY KEY);
INSERT INTO continuous_search.schema_version VALUES (7);

-- A tenant's revision changes with its observations; the shared revision with any shared table.
CREATE TABLE continuous_search.projection_revision (
    tenant name PRIMARY KEY DEFAULT current_user,
    revision bigint NOT NULL DEFAULT 0);
CREATE TABLE continuous_search.shared_revision (revision bigint NOT NULL);
INSERT INTO continuous_search.shared_revision VALUES (0);

-- What a search saw of a supplier's product rows.
CREATE TABLE continuous_search.observation (
    tenant name NOT NULL DEFAULT current_user,
    integration text NOT NULL,
    fingerprint text NOT NULL,
    supplier_raw text NOT NULL DEFAULT '',
    supplier_code text NOT NULL DEFAULT '',
    brand text NOT NULL DEFAULT '',
    manufacturer_raw text NOT NULL DEFAULT '',
    manufacturer_code text NOT NULL DEFAULT '',
    brand_code text NOT NULL DEFAULT '',
    product_id text NOT NULL DEFAULT '',
    gtin text NOT NULL DEFAULT '',
    oem jsonb NOT NULL DEFAULT '[]',
    equivalents jsonb NOT NULL DEFAULT '[]',
    category text NOT NULL DEFAULT '',
    name_mentions_code boolean NOT NULL DEFAULT false,
    description_mentions_code boolean NOT NULL DEFAULT false,
    source text NOT NULL DEFAULT '',
    first_seen timestamptz NOT NULL,
    last_seen timestamptz NOT NULL,
    branded_code_hint text NOT NULL DEFAULT '',
    UNIQUE (tenant, integration, fingerprint));

-- A supplier row that names both its stock code and the manufacturer's code maps one to the other.
CREATE VIEW continuous_search.shared_direct_mapping AS
    SELECT DISTINCT integration, brand, manufacturer_code, supplier_code AS stock_code,
           'verified'::text AS status, supplier_raw AS stock_raw
    FROM continuous_search.observation
    WHERE brand <> '' AND manufacturer_code <> '' AND supplier_code <> '';

CREATE TABLE continuous_search.shared_catalog_code (
    integration text NOT NULL,
    stock_code text NOT NULL,
    brand text NOT NULL,
    manufacturer_code text NOT NULL DEFAULT '',
    PRIMARY KEY (integration, stock_code));

CREATE TABLE continuous_search.shared_stock_evidence (
    integration text NOT NULL,
    brand text NOT NULL,
    base_code text NOT NULL,
    prefix text NOT NULL,
    separator text NOT NULL,
    confirmed boolean NOT NULL DEFAULT false,
    UNIQUE (integration, brand, base_code, prefix, separator));

CREATE TABLE continuous_search.shared_manual_pattern (
    integration text NOT NULL,
    brand text NOT NULL,
    prefix text NOT NULL,
    separator text NOT NULL,
    numeric_fallback boolean NOT NULL DEFAULT false,
    PRIMARY KEY (integration, brand));

CREATE TABLE continuous_search.shared_product_approval (
    id uuid PRIMARY KEY,
    integration text NOT NULL,
    query_code text NOT NULL,
    stock_code text NOT NULL,
    portal_brand text NOT NULL DEFAULT '',
    catalog_id text NOT NULL DEFAULT '',
    UNIQUE (integration, query_code));

-- Stock codes that name one product across suppliers share a group.
CREATE TABLE continuous_search.shared_approved_stock_alias (
    group_key text NOT NULL,
    integration text NOT NULL,
    stock_code text NOT NULL,
    PRIMARY KEY (integration, stock_code));

-- A hidden suggestion, with the installations that reported it.
CREATE TABLE continuous_search.shared_stock_review (
    integration text NOT NULL,
    query_code text NOT NULL,
    stock_code text NOT NULL,
    installations uuid[] NOT NULL DEFAULT '{}',
    reports bigint GENERATED ALWAYS AS (cardinality(installations)) STORED,
    PRIMARY KEY (integration, query_code, stock_code));

CREATE FUNCTION continuous_search.set_shared_stock_rejection(
    installation uuid, integration text, query_code text, stock_code text, hide boolean) RETURNS void
LANGUAGE sql AS $$
    INSERT INTO continuous_search.shared_stock_review AS review (integration, query_code, stock_code, installations)
    SELECT $2, $3, $4, ARRAY[$1] WHERE $5
    ON CONFLICT ON CONSTRAINT shared_stock_review_pkey DO UPDATE
        SET installations = array_append(array_remove(review.installations, $1), $1);
    UPDATE continuous_search.shared_stock_review AS review SET installations = array_remove(review.installations, $1)
    WHERE NOT $5 AND review.integration = $2 AND review.query_code = $3 AND review.stock_code = $4;
    DELETE FROM continuous_search.shared_stock_review AS review WHERE cardinality(review.installations) = 0;
$$;

CREATE FUNCTION continuous_search.bump_projection_revision() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    INSERT INTO continuous_search.projection_revision AS current (tenant, revision) VALUES (current_user, 1)
    ON CONFLICT (tenant) DO UPDATE SET revision = current.revision + 1;
    UPDATE continuous_search.shared_revision SET revision = revision + 1;
    RETURN NULL;
END $$;

CREATE FUNCTION continuous_search.bump_shared_revision() RETURNS trigger
LANGUAGE plpgsql AS $$
BEGIN
    UPDATE continuous_search.shared_revision SET revision = revision + 1;
    RETURN NULL;
END $$;

CREATE TRIGGER observation_changed AFTER INSERT OR UPDATE OR DELETE ON continuous_search.observation
    FOR EACH STATEMENT EXECUTE FUNCTION continuous_search.bump_projection_revision();
CREATE TRIGGER evidence_changed AFTER INSERT OR UPDATE OR DELETE ON continuous_search.shared_stock_evidence
    FOR EACH STATEMENT EXECUTE FUNCTION continuous_search.bump_shared_revision();
CREATE TRIGGER pattern_changed AFTER INSERT OR UPDATE OR DELETE ON continuous_search.shared_manual_pattern
    FOR EACH STATEMENT EXECUTE FUNCTION continuous_search.bump_shared_revision();
CREATE TRIGGER approval_changed AFTER INSERT OR UPDATE OR DELETE ON continuous_search.shared_product_approval
    FOR EACH STATEMENT EXECUTE FUNCTION continuous_search.bump_shared_revision();
CREATE TRIGGER alias_changed AFTER INSERT OR UPDATE OR DELETE ON continuous_search.shared_approved_stock_alias
    FOR EACH STATEMENT EXECUTE FUNCTION continuous_search.bump_shared_revision();
CREATE TRIGGER catalog_changed AFTER INSERT OR UPDATE OR DELETE ON continuous_search.shared_catalog_code
    FOR EACH STATEMENT EXECUTE FUNCTION continuous_search.bump_shared_revision();
