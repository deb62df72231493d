-- Schema of the filter database, for the SQL Server stand-in on PostgreSQL.
create schema if not exists dbo;

create table if not exists dbo.Sources (
    Name text primary key
);
