CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name NVARCHAR(50), City NVARCHAR(50));
INSERT INTO Customers VALUES (1, 'Ann Lee', 'London');
INSERT INTO Customers VALUES (2, 'Ben Ode', NULL);

CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INT, Product NVARCHAR(50));
INSERT INTO Orders VALUES (1, 1, 'Tea');
INSERT INTO Orders VALUES (2, 1, 'Shepherd''s Pie');
INSERT INTO Orders VALUES (3, 2, 'Shepherd''s Pie');
