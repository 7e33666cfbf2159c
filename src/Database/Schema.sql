-- The database that EscalationMail reads. It stands in for the SQL Server one: the three
-- procedures are functions, which stubs/SqlServer calls for `exec NAME args`. Running this
-- file again changes no row that is already there.

create table if not exists settings (
    id varchar(50) primary key,
    name varchar(500) not null
);

-- DNF rules escalate a distributor whose last upload is RuleLagDays old: the distributor itself
-- for ActionBy DISTRIBUTOR, else the rule's recipient. The UnmappedItem row names the template.
create table if not exists MailRuleMaster (
    id int primary key,
    Category varchar(50) not null,
    RuleLevel int,
    RuleLagDays int,
    ActionBy varchar(50),
    ToName varchar(200),
    EMailIds varchar(500),
    CCEmailId varchar(500)
);

create table if not exists Distributor (
    id varchar(20) primary key,
    code varchar(20) not null,
    name varchar(200) not null,
    ToName varchar(200),
    EMailIds varchar(500),
    CCEmailId varchar(500),
    LastUploadDate date
);

create table if not exists DistributorItem (
    DistributorId varchar(20) not null references Distributor (id) on delete cascade,
    ItemCode varchar(50) not null,
    ItemName varchar(200),
    Rate numeric(18, 5),
    IsMapped boolean not null default false,
    primary key (DistributorId, ItemCode)
);

-- The paths are pointed at the checkout by scripts/setup.
insert into settings (id, name) values
    ('SAPLMAILERPATH', ''),
    ('MailBodyFormatPath', ''),
    ('MailUploadedData', ''),
    ('MAILFROM', 'escalation@example.com')
on conflict (id) do nothing;

insert into MailRuleMaster (id, Category, RuleLevel, RuleLagDays, ActionBy, ToName, EMailIds, CCEmailId) values
    (1, 'DNF', 1, 3, 'DISTRIBUTOR', null, null, null),
    (2, 'DNF', 2, 7, 'ASM', 'Area Sales Manager', 'asm@example.com', 'rsm@example.com'),
    (3, 'UnmappedItem', null, null, null, null, null, null)
on conflict (id) do nothing;

-- The argument names a company; nothing says how it filters, so it filters nothing.
create or replace function prDistributorEscalationMail(company text)
returns table ("DistributorId" varchar, "RuleId" int, "RuleLevel" int, "RuleLagDays" int,
               "ActionBy" varchar, "ToName" varchar, "EMailIds" varchar, "CCEmailId" varchar)
language sql stable as $$
    select d.id, r.id, r.RuleLevel, r.RuleLagDays, r.ActionBy,
           case when upper(r.ActionBy) = 'DISTRIBUTOR' then d.ToName else r.ToName end,
           case when upper(r.ActionBy) = 'DISTRIBUTOR' then d.EMailIds else r.EMailIds end,
           case when upper(r.ActionBy) = 'DISTRIBUTOR' then d.CCEmailId else r.CCEmailId end
    from MailRuleMaster r
    join Distributor d on d.LastUploadDate <= current_date - r.RuleLagDays
    where r.Category = 'DNF'
    order by 7, 3, 1
$$;

-- Takes the list 'A','B' of distributor ids as one text value.
create or replace function prDistributorEscalationMailDetails(ids text)
returns table ("DistributorCode" varchar, "DistributorName" varchar, "LastUploadDate" text, "DaysSinceUpload" int)
language sql stable as $$
    select d.code, d.name, to_char(d.LastUploadDate, 'DD/Mon/YYYY'), current_date - d.LastUploadDate
    from Distributor d
    where d.id in (select trim(both '''' from trim(id)) from unnest(string_to_array(ids, ',')) id)
    order by d.code
$$;

-- The last three columns name the recipient; the workbook leaves them out.
create or replace function prDistributorEscalationMail_UnmappedItem(company text)
returns table ("DistributorCode" varchar, "DistributorName" varchar, "ItemCode" varchar, "ItemName" varchar,
               "Rate" numeric, "ToName" varchar, "EMailIds" varchar, "CCEmailId" varchar)
language sql stable as $$
    select d.code, d.name, i.ItemCode, i.ItemName, i.Rate, d.ToName, nullif(d.EMailIds, ''), d.CCEmailId
    from DistributorItem i
    join Distributor d on d.id = i.DistributorId
    where not i.IsMapped
    order by d.code, i.ItemCode
$$;
