-- The host's databases in their plainest form, for the SQL Server stand-in (MariaDB):
-- uniadmin, utool (the database of client 0), client 1 (c.. uni_1, t.. unit_1) and its years 2025 and 2026 (y.., ty..),
-- and the login that the tests and the example use. start.sh loads it afresh.
DROP DATABASE IF EXISTS uniadmin;
DROP DATABASE IF EXISTS utool;
DROP DATABASE IF EXISTS uni_1;
DROP DATABASE IF EXISTS unit_1;
DROP DATABASE IF EXISTS uni_1_2025;
DROP DATABASE IF EXISTS unit_1_2025;
DROP DATABASE IF EXISTS uni_1_2026;
DROP DATABASE IF EXISTS unit_1_2026;

CREATE DATABASE uniadmin;
CREATE TABLE uniadmin.adm_Client (Number int, Year smallint);
CREATE TABLE uniadmin.adm_User (ID int, Name nvarchar(100));

CREATE DATABASE utool;

CREATE DATABASE uni_1;
CREATE TABLE uni_1.tl_Employee (EmployeeNumber int, adm_UserRef int, LockEmployeeToUser boolean);
CREATE TABLE uni_1.NumberSeries (ID int, GruppeID int, RegisterID int, OppgaveID int, StandardSerie int, Neste int);
CREATE TABLE uni_1.tl_TransMain (ID int, EmployeeNumber int, Date datetime, Hours decimal(9,2), Text nvarchar(200));

CREATE DATABASE unit_1;
CREATE TABLE unit_1.Company (BranchTypesRef int);
CREATE TABLE unit_1.MessageTypes (ID int, Description nvarchar(100));
CREATE TABLE unit_1.Import_Message (ID int, Type int, Data text);
CREATE TABLE unit_1.Import_TransMain (ID int, EmployeeNumber int, Date datetime, Hours decimal(9,2), Text nvarchar(200));

CREATE DATABASE uni_1_2025;
CREATE DATABASE unit_1_2025;
CREATE DATABASE uni_1_2026;
CREATE DATABASE unit_1_2026;

CREATE USER IF NOT EXISTS 'uni'@'%' IDENTIFIED BY 'uni';
GRANT ALL ON *.* TO 'uni'@'%';

-- The example's rows (example/Program.cs).
INSERT INTO uniadmin.adm_Client VALUES (1, 2025), (1, 2026);
INSERT INTO uniadmin.adm_User VALUES (1, 'Example user');
INSERT INTO uni_1.tl_Employee VALUES (100, 1, 1);
INSERT INTO uni_1.NumberSeries VALUES (1, 0, 0, 0, 1, 1000);
INSERT INTO unit_1.MessageTypes VALUES (1, 'Hours');
INSERT INTO unit_1.Import_Message VALUES
    (1, 1, '<Import_TransMain><EmployeeNumber>100</EmployeeNumber><Date>2026-12-03T00:00:00</Date><Hours>4</Hours><Text>from a message</Text></Import_TransMain>'),
    (2, 1, 'not an hours row');
INSERT INTO unit_1.Import_TransMain VALUES (1, 100, '2026-12-01', 7.5, 'valid'), (2, 999, '2026-12-02', 2, 'unknown employee');
