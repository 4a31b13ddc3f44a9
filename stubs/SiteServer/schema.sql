CREATE TABLE IF NOT EXISTS v_Advertisement (AdvertisementID TEXT, AdvertisementName TEXT, PackageID TEXT, ProgramName TEXT);
CREATE TABLE IF NOT EXISTS v_Package (PackageID TEXT, Name TEXT);
CREATE TABLE IF NOT EXISTS v_ClientAdvertisementStatus (AdvertisementID TEXT, ResourceID INTEGER, LastStateName TEXT);
CREATE TABLE IF NOT EXISTS v_R_System (ResourceID INTEGER);
CREATE TABLE IF NOT EXISTS SMS_FullCollectionMembership (CollectionID TEXT, Name TEXT, ResourceID INTEGER);
CREATE TABLE IF NOT EXISTS SMS_R_System (ResourceID INTEGER);
CREATE TABLE IF NOT EXISTS SMS_G_System_LastSoftwareScan (ResourceID INTEGER, LastScanDate TEXT);
CREATE TABLE IF NOT EXISTS SMS_G_System_WORKSTATION_STATUS (ResourceID INTEGER, LastHardwareScan TEXT);
