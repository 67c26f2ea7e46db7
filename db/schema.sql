-- The schema ConstructionApp browses: run as the owner of database dbwork (db/start.sh does).
CREATE SCHEMA app_data;

CREATE TABLE app_data.objects (
    id_object serial PRIMARY KEY,
    name varchar(100) NOT NULL UNIQUE,
    address text
);

CREATE TABLE app_data.works (
    id_work serial PRIMARY KEY,
    object_id integer NOT NULL REFERENCES app_data.objects,
    description text NOT NULL,
    cost numeric(12,2),
    start_date date
);
