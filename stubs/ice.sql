-- Stand-in for the Epicor database: the Ice tables and columns that DashboardScript maps.
CREATE DATABASE IF NOT EXISTS Ice;
CREATE USER IF NOT EXISTS erp@localhost IDENTIFIED BY 'erp';
GRANT ALL ON Ice.* TO erp@localhost;
USE Ice;
CREATE TABLE IF NOT EXISTS DashBdDef (Company varchar(8), ProductID varchar(8), GlbCompany varchar(8),
    DefinitionID varchar(50), Description varchar(100), LastUpdated datetime, LastUpdatedBy varchar(75),
    Delivered bool, SystemFlag bool, GlobalDB bool, MobileAccess bool, SysRevID varbinary(8), SysRowID char(36));
CREATE TABLE IF NOT EXISTS DashBdBAQ (Company varchar(8), ProductID varchar(8), GlbCompany varchar(8),
    DefinitionID varchar(50), QueryID varchar(50));
CREATE TABLE IF NOT EXISTS DashBdChunk (Company varchar(8), ProductID varchar(8), GlbCompany varchar(8),
    DefinitionID varchar(50), SeqNum int, Chunk text);
CREATE TABLE IF NOT EXISTS Menu (MenuID varchar(8), ParentMenuID varchar(8), OptionType varchar(1),
    MenuDesc varchar(50), Program varchar(100), Arguments varchar(100));
CREATE TABLE IF NOT EXISTS QueryHdr (Company varchar(8), QueryID varchar(50), Updatable bool);
