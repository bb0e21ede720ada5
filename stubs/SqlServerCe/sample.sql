-- A small SQL Server Compact database written in SQL CE's own DDL, which sqlite3 accepts.
-- Build it with: sqlite3 sample.sdf < stubs/SqlServerCe/sample.sql
-- SQLite does not fill IDENTITY columns, so the rows give their Id values.

CREATE TABLE Customers (
    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Customers PRIMARY KEY,
    Name nvarchar(50) NOT NULL,
    City varchar(30),
    Photo image
);

CREATE TABLE Orders (
    Id int IDENTITY(1,1) NOT NULL CONSTRAINT PK_Orders PRIMARY KEY,
    CustomerId int NOT NULL,
    OrderDate datetime,
    Total money,
    Status nvarchar(10) DEFAULT 'new',
    CONSTRAINT FK_Orders_Customers FOREIGN KEY (CustomerId) REFERENCES Customers(Id) ON DELETE CASCADE
);

CREATE UNIQUE INDEX IX_Orders_Customer_Date ON Orders (CustomerId, OrderDate DESC);

INSERT INTO Customers (Id, Name, City, Photo) VALUES (1, 'Anna Berg', 'Oslo', X'424D0102030405');
INSERT INTO Customers (Id, Name, City, Photo) VALUES (2, 'Jonas Keller', 'Zurich', NULL);
INSERT INTO Customers (Id, Name, City, Photo) VALUES (3, 'Maria Lopez', NULL, NULL);

INSERT INTO Orders (Id, CustomerId, OrderDate, Total, Status) VALUES (1, 1, '2024-01-15 10:30:00', 120.50, 'shipped');
INSERT INTO Orders (Id, CustomerId, OrderDate, Total, Status) VALUES (2, 1, '2024-02-03 09:00:00', 35.00, 'shipped');
INSERT INTO Orders (Id, CustomerId, OrderDate, Total) VALUES (3, 2, '2024-02-20 14:15:00', 89.99);
INSERT INTO Orders (Id, CustomerId, OrderDate, Total, Status) VALUES (4, 3, '2024-03-01 16:45:00', 12.00, 'cancelled');
