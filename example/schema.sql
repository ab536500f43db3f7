CREATE TABLE Customer (
  CustomerId INTEGER PRIMARY KEY AUTOINCREMENT,
  ParentId INTEGER NULL,
  Name VARCHAR(50) NOT NULL,
  City VARCHAR(50) NULL,
  Amount DECIMAL(10,2) NULL,
  Visits INT NULL,
  Birthday DATETIME NULL,
  Active BIT NULL,
  Kind INT NULL,
  Note TEXT NULL,
  CreationDate DATETIME NULL
);

CREATE TABLE AppUser (
  AppUserId INTEGER PRIMARY KEY AUTOINCREMENT,
  LoginName VARCHAR(50) NOT NULL,
  Password VARCHAR(50) NOT NULL,
  Level INT NOT NULL
);

INSERT INTO AppUser (LoginName, Password, Level) VALUES ('admin', 'admin-secret', 0);
INSERT INTO AppUser (LoginName, Password, Level) VALUES ('user', 'user-secret', 2);
