CREATE TABLE Employee (
    Id int NOT NULL PRIMARY KEY,
    FirstName nvarchar(50) NOT NULL,
    LastName nvarchar(50) NOT NULL
)
GO
CREATE TABLE Person (
    FirstName nvarchar(50) NOT NULL,
    LastName nvarchar(50) NOT NULL
)
GO
INSERT INTO Employee (Id, FirstName, LastName) VALUES (1, 'Anna', 'Berg');
INSERT INTO Employee (Id, FirstName, LastName) VALUES (2, 'Carl', 'Dahl');
INSERT INTO Employee (Id, FirstName, LastName) VALUES (3, 'Eva', 'Fors');
GO
CREATE PROCEDURE InsertEmployee @Id int, @FirstName nvarchar(50), @LastName nvarchar(50)
AS
INSERT INTO Employee (Id, FirstName, LastName) VALUES (@Id, @FirstName, @LastName)
GO
CREATE PROCEDURE UpdateEmployee @Id int, @FirstName nvarchar(50), @LastName nvarchar(50)
AS
UPDATE Employee SET FirstName = @FirstName, LastName = @LastName WHERE Id = @Id
GO
CREATE PROCEDURE DeleteEmployee @Id int
AS
DELETE FROM Employee WHERE Id = @Id
GO
CREATE PROCEDURE InsertPerson @FirstName nvarchar(50), @LastName nvarchar(50)
AS
INSERT INTO Person (FirstName, LastName) VALUES (@FirstName, @LastName)
GO
