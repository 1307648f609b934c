-- Tables read and written by BraviFen (identification) and MeltaNo (config, patient_temp).
CREATE TABLE IF NOT EXISTS identification (
  identification_id INT AUTO_INCREMENT PRIMARY KEY,
  patient_id VARCHAR(64) NOT NULL,
  finger VARCHAR(16) NOT NULL,
  fmd LONGTEXT,
  fmd_construct LONGTEXT
);

CREATE TABLE IF NOT EXISTS config (
  section VARCHAR(64) NOT NULL,
  name VARCHAR(64) NOT NULL,
  value TEXT,
  app VARCHAR(64) NOT NULL,
  compname VARCHAR(64) NOT NULL DEFAULT 'ALL',
  UNIQUE KEY config_key (section, name, app, compname)
);

CREATE TABLE IF NOT EXISTS patient_temp (
  hl7message LONGTEXT
);
