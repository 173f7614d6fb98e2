-- Schema for the custom SQL Server mode (appSettings UseCustomSqlServer=true and SqlConnectionString).
-- Run it once on the database that SqlConnectionString names: that one database holds all tables.
CREATE TABLE Folder(Id INT IDENTITY(1,1) PRIMARY KEY, FolderPath NVARCHAR(4000), IsNew INT, IsDeleted INT);
CREATE TABLE Document(Id INT PRIMARY KEY, DocumentPath NVARCHAR(4000), LastWriteChecksum BIGINT, DocumentName NVARCHAR(1000), Optimized INT DEFAULT 0);
CREATE TABLE Element(Id INT, ElementValue NVARCHAR(450), Optimized INT DEFAULT 0);
CREATE TABLE Occurence(DocumentId INT, ElementId INT, OccurenceCount INT);
CREATE INDEX IX_Occurence_DocumentId ON Occurence(DocumentId);
CREATE INDEX IX_Occurence_ElementId ON Occurence(ElementId);
CREATE TABLE StopWords(StopWord NVARCHAR(450), IsNew INT);
CREATE TABLE [Statistics](SearchPhrase NVARCHAR(4000), ResultCount INT, SearchDate NVARCHAR(50));
CREATE TABLE ErrorLog(DocumentName NVARCHAR(1000), FilePath NVARCHAR(4000), ErrorMessage NVARCHAR(MAX));
