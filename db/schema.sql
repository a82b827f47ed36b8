-- The CRIMS server's tables and stored procedures (MariaDB / MySQL). Lanes are each site's own data.

CREATE TABLE IF NOT EXISTS laneincidents (
  ProjectID INT,
  PlazaID INT,
  LaneIncidentNumber VARCHAR(30) NOT NULL,
  LaneID INT,
  LIncidentID INT,
  IDateTime DATETIME,
  ShiftID INT,
  Detail VARCHAR(255),
  IsCentralUpdate TINYINT,
  Status INT,
  UNIQUE KEY (LaneIncidentNumber)
);

CREATE TABLE IF NOT EXISTS lanehardwaredowntime (
  ProjectID INT,
  PlazaID INT,
  LaneHDwnID VARCHAR(30),
  MTTFID INT,
  LaneID INT,
  TypeID VARCHAR(10),
  LaneConfigDtlID INT,
  LaneConfigID INT,
  Description VARCHAR(255),
  DownTime DATETIME,
  UpTime DATETIME NULL,
  FaultNumber VARCHAR(30),
  LIncidentID INT,
  Status INT,
  MTTSID INT,
  AddedDate DATETIME(3),
  IsTfd TINYINT
);

CREATE TABLE IF NOT EXISTS tolllanes (
  TollLaneID INT NOT NULL PRIMARY KEY
);

CREATE TABLE IF NOT EXISTS slahardware (
  SLAHardwareID INT NOT NULL PRIMARY KEY,
  Description VARCHAR(50),
  IsCritical TINYINT(1),
  HType VARCHAR(10),
  DefaultState TINYINT(1)
);

REPLACE INTO slahardware VALUES
  (1, 'TCL', 1, 'Control', 0), (2, 'RFID', 0, 'Output', 0), (3, 'AVC', 0, 'Output', 0),
  (4, 'Barrier', 1, 'Output', 0), (5, 'Keyboard', 0, 'Input', 0), (6, 'Printer', 1, 'Output', 0),
  (7, 'LPR', 0, 'Input', 0), (8, 'ICC', 0, 'Input', 0), (9, 'OHLS', 0, 'Output', 0),
  (10, 'EntryLoop', 0, 'Input', 0), (11, 'IR', 0, 'Input', 0), (12, 'H1', 0, 'Input', 0),
  (13, 'H2', 0, 'Input', 0), (14, 'H3', 0, 'Input', 0), (15, 'H4', 0, 'Input', 0),
  (16, 'Ax1', 0, 'Input', 0), (17, 'Ax2', 0, 'Input', 0), (18, 'Dw1', 0, 'Input', 0),
  (19, 'Dw2', 0, 'Input', 0), (20, 'Traffic', 0, 'Output', 0), (21, 'UFD', 0, 'Output', 0),
  (22, 'SCR', 0, 'Input', 0), (23, 'BCR', 0, 'Input', 0), (24, 'Alarm', 0, 'Output', 0),
  (25, 'WIM', 0, 'Input', 0);

-- One row: UpdateDowntimeEvery is in minutes.
CREATE TABLE IF NOT EXISTS slasettings (
  PlazaId INT,
  ProjectId INT,
  UpdateDowntimeEvery INT
);

INSERT INTO slasettings SELECT 1, 1, 5 FROM DUAL WHERE NOT EXISTS (SELECT * FROM slasettings);

-- A period a lane's device is down: UpTime stays NULL until it is up again.
CREATE TABLE IF NOT EXISTS slahardwaredowntime (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  PlazaId INT,
  ProjectId INT,
  LaneId INT,
  SLAHardwareID INT,
  Description VARCHAR(50),
  DownTime DATETIME,
  UpTime DATETIME NULL
);

DELIMITER //

CREATE OR REPLACE PROCEDURE usp_SLAHardwareDetails_Get()
BEGIN
  SELECT TollLaneID FROM tolllanes;
  SELECT SLAHardwareID, Description, IsCritical, HType, DefaultState FROM slahardware;
  SELECT PlazaId, ProjectId, UpdateDowntimeEvery FROM slasettings LIMIT 1;
END //

CREATE OR REPLACE PROCEDURE usp_SLAHardwareDowntime_Save(IN p_PlazaId INT, IN p_ProjectId INT, IN p_LaneId INT,
  IN p_SLAHardwareID INT, IN p_Description VARCHAR(50), IN p_IsDown INT)
BEGIN
  IF p_IsDown = 1 THEN
    INSERT INTO slahardwaredowntime (PlazaId, ProjectId, LaneId, SLAHardwareID, Description, DownTime)
      VALUES (p_PlazaId, p_ProjectId, p_LaneId, p_SLAHardwareID, p_Description, NOW());
  ELSE
    UPDATE slahardwaredowntime SET UpTime = NOW()
      WHERE LaneId = p_LaneId AND SLAHardwareID = p_SLAHardwareID AND UpTime IS NULL;
  END IF;
END //

DELIMITER ;
