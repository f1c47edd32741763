-- Stand-in for the host's company database: the tables and columns the hotel dashboard reads and
-- writes, with a few rows so that every tab shows data. The example host builds company.bdb from it.
CREATE TABLE Item_groups (Id INTEGER PRIMARY KEY, name TEXT, packing_label TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Items (Id INTEGER PRIMARY KEY, name TEXT, packing TEXT, group_Id INTEGER, default_Loc_Id INTEGER, unit INTEGER, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Item_rates (Id INTEGER PRIMARY KEY, item_Id INTEGER, price_Id INTEGER, rate NUMERIC);
CREATE TABLE Locations (Id INTEGER PRIMARY KEY, name TEXT, splFld1 TEXT, splFld2 TEXT, splFld3 TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Users (Id INTEGER PRIMARY KEY, Username TEXT, is_deleted INTEGER NOT NULL DEFAULT 0);
CREATE TABLE Custom_field_master (Id INTEGER PRIMARY KEY, label TEXT, MaskType TEXT, show INTEGER, print INTEGER);
CREATE TABLE Estimation_header (Id INTEGER PRIMARY KEY, Branch_Id INTEGER, Head_Id INTEGER, bill_no TEXT, bill_dt TEXT, Loc_Id INTEGER,
  net_amount NUMERIC, fld1 TEXT, fld2 TEXT, fld5 TEXT, fld6 TEXT, fld7 TEXT, splFld1 TEXT, splFld2 TEXT, sales_bill_no TEXT);
CREATE TABLE Estimation_details (Id INTEGER PRIMARY KEY, Branch_Id INTEGER, Head_Id INTEGER, bill_no TEXT, bill_dt TEXT, Loc_Id INTEGER,
  Item_Id INTEGER, uom INTEGER, gby INTEGER, qty NUMERIC, rate NUMERIC, amount NUMERIC, fld1 TEXT, splFld1 TEXT, splFld2 TEXT);

INSERT INTO Item_groups VALUES (1, 'Rooms', 'Room', 0), (2, 'Room Service', '', 0);
INSERT INTO Items VALUES (1, 'Deluxe Room', 'Night', 1, 1, 1, 0), (2, 'Dorm Bed', 'Night', 1, 3, 1, 0), (3, 'Breakfast', NULL, 2, 0, 1, 0);
INSERT INTO Item_rates VALUES (1, 1, 1, 2500), (2, 2, 1, 600), (3, 3, 1, 250);
INSERT INTO Locations VALUES (1, 'Room 101', 'ROOM', 'Deluxe', 'Clean', 0), (2, 'Dorm A', 'DORM', 'Budget|Female', 'Dirty', 0),
  (3, 'Dorm A Bed 1', 'BED', 'Budget', 'Clean', 0);
INSERT INTO Users VALUES (1, 'admin', 0), (2, 'frontdesk', 0);
INSERT INTO Custom_field_master VALUES (51, '', NULL, 0, 0), (86, '', NULL, 0, 0);
INSERT INTO Estimation_header VALUES
  (1, 1, 1, 'EST-1', '2026-12-14 14:00:00', 1, 2500, 'BK-1', 'Walk-in', NULL, '202612141400', '202612161100', 'HOTEL', 'CheckedIn', NULL),
  (2, 1, 1, 'EST-2', '2026-12-15 09:00:00', 3, 600, 'BK-2', 'Phone', NULL, '203001101400', '203001111100', 'HOTEL', 'Reserved', NULL);
INSERT INTO Estimation_details VALUES
  (1, 1, 1, 'EST-1', '2026-12-14 14:00:00', 1, 1, 1, 1, 1, 2500, 2500, NULL, NULL, NULL),
  (2, 1, 1, 'EST-2', '2026-12-15 09:00:00', 3, 2, 1, 1, 1, 600, 600, NULL, NULL, NULL);
