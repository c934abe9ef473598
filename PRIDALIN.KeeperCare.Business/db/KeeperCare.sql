-- The KeeperCare database: SQL that both SQL Server and SQLite accept.
CREATE TABLE AttributeValue (
    Name VARCHAR(50) NOT NULL PRIMARY KEY,
    Value VARCHAR(255) NULL
);

CREATE TABLE Machine (
    MachineNo INT NOT NULL PRIMARY KEY,
    IPAddress VARCHAR(15) NOT NULL,
    Port INT NOT NULL,
    Configuration VARCHAR(4000) NULL,
    ReadConfiguration VARCHAR(4000) NULL
);

CREATE TABLE Inventory (
    MachineNo INT NOT NULL,
    Bin INT NOT NULL,
    Quantity INT NOT NULL,
    PRIMARY KEY (MachineNo, Bin)
);

INSERT INTO AttributeValue (Name, Value) VALUES ('Listener Port', '9000');

INSERT INTO Machine (MachineNo, IPAddress, Port, Configuration, ReadConfiguration) VALUES (1, '127.0.0.1', 9100,
'CONFIG*BINS*3
CONFIG*DISPENSE_TIME*30
', 'READ_CONFIG
');

INSERT INTO Inventory (MachineNo, Bin, Quantity) VALUES (1, 1, 12);
INSERT INTO Inventory (MachineNo, Bin, Quantity) VALUES (1, 2, 7);
INSERT INTO Inventory (MachineNo, Bin, Quantity) VALUES (1, 3, 0);
