-- Sample source data of the SQL Server stand-in: the columns carry SQL Server type names.
CREATE TABLE [Customers] (
    [Id] int PRIMARY KEY,
    [Name] nvarchar(100) NOT NULL,
    [City] nvarchar(50),
    [IsActive] bit NOT NULL,
    [CreditLimit] decimal(18,2),
    [Level] tinyint,
    [CustomerKey] uniqueidentifier,
    [Logo] image
);
CREATE INDEX [IX_Customers_City] ON [Customers] ([City]);

CREATE TABLE [Orders] (
    [OrderId] int PRIMARY KEY,
    [CustomerId] int NOT NULL,
    [OrderDate] datetime NOT NULL,
    [Amount] decimal(18,2) NOT NULL,
    [Quantity] bigint,
    [Weight] float,
    [Status] nvarchar(20)
);
CREATE INDEX [IX_Orders_CustomerId] ON [Orders] ([CustomerId]);

INSERT INTO [Customers] VALUES (1, 'Alpha Trading', 'Oslo', 1, 5000.00, 2, '0f8fad5b-d9cb-469f-a165-70867728950e', X'89504E47');
INSERT INTO [Customers] VALUES (2, 'Beta Foods', 'Bergen', 1, 1500.50, 1, '7c9e6679-7425-40de-944b-e07fc1f90ae7', NULL);
INSERT INTO [Customers] VALUES (3, 'Gamma Tools', 'Oslo', 0, NULL, NULL, NULL, NULL);
INSERT INTO [Customers] VALUES (4, 'Delta''s Design', 'Trondheim', 1, 250.00, 3, 'a8098c1a-f86e-11da-bd1a-00112444be1e', X'FFD8');

INSERT INTO [Orders] VALUES (100, 1, '2024-01-15T10:30:00.000', 1200.00, 3, 12.5, 'Shipped');
INSERT INTO [Orders] VALUES (101, 1, '2024-02-01T08:00:00.000', 80.25, 1, 0.75, 'Open');
INSERT INTO [Orders] VALUES (102, 2, '2024-02-10T14:45:00.000', 640.00, 8, 30.0, 'Shipped');
INSERT INTO [Orders] VALUES (103, 3, '2024-03-05T09:15:00.000', 99.99, 2, 1.2, 'Cancelled');
INSERT INTO [Orders] VALUES (104, 4, '2024-03-20T16:00:00.000', 3100.00, 20, 250.0, 'Open');
INSERT INTO [Orders] VALUES (105, 2, '2024-04-02T11:00:00.000', 15.00, 1, NULL, NULL);
