-- Schema of the log database, for the SQL Server stand-in on PostgreSQL.
create schema if not exists dbo;

create table if not exists dbo.Events (
    Id bigserial primary key,
    EventTime timestamp not null,
    Source text not null,
    EventText text not null
);
create index if not exists Events_EventTime on dbo.Events (EventTime);

create table if not exists dbo.MetaAttributes (
    Name text primary key,
    Value text
);
insert into dbo.MetaAttributes (Name, Value) values ('SchemaVersion', '1') on conflict do nothing;

-- The hold-back setting: period type (0 days, 1 weeks, 2 months), period length, schedule info.
create table if not exists dbo.HoldBackTime (
    PeriodType int,
    PeriodLength int,
    ScheduleInfo int
);
insert into dbo.HoldBackTime select 2, 120, 0 where not exists (select 1 from dbo.HoldBackTime);

create or replace function dbo.getHoldBackTime(out periodType int, out periodLength int, out scheduleInfo int, out return_value int)
language sql as $$
    select PeriodType, PeriodLength, ScheduleInfo, 0 from dbo.HoldBackTime limit 1
$$;

create or replace function dbo.existsItemOlderThan(dateLimit timestamp, out return_value int)
language sql as $$
    select count(*)::int from dbo.Events where EventTime < dateLimit
$$;

create or replace function dbo.getOldestItem(out OldestDate timestamp, out return_value int)
language sql as $$
    select min(EventTime), count(*)::int from dbo.Events
$$;

-- Deletes the older rows in one round; return_value is the number deleted.
create or replace function dbo.deleteItemsOlderThan(dateLimit timestamp, out return_value int)
language sql as $$
    with deleted as (delete from dbo.Events where EventTime < dateLimit returning 1)
    select count(*)::int from deleted
$$;
