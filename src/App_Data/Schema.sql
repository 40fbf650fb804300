-- SQLite schema of the portal's database, with the columns of the model classes.
CREATE TABLE [File] (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Path TEXT, ProcessedDate DATETIME, FileHash INTEGER, Processed BIT, PrepositionedZip BIT);
CREATE TABLE AdditionalField (ID INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT);
CREATE TABLE AdditionalFieldValue (ID INTEGER PRIMARY KEY AUTOINCREMENT, FileID INTEGER, AdditionalFieldID INTEGER, Value TEXT, Units TEXT, Type TEXT);
CREATE TABLE DownloadLog (ID INTEGER PRIMARY KEY AUTOINCREMENT, Files INTEGER, [User] TEXT, Name TEXT, Email TEXT, Timestamp DATETIME);
