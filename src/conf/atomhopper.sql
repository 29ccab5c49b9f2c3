-- CBU database: the tables and columns that atomhopper reads and updates.
CREATE TABLE IF NOT EXISTS users (
  id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(255) NOT NULL UNIQUE,
  password CHAR(64) NOT NULL, -- SHA2(password, 256)
  cloud_account_id INT,
  identity_token VARCHAR(255),
  enabled TINYINT(1) NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS machine_agents (
  id INT AUTO_INCREMENT PRIMARY KEY,
  server_id VARCHAR(64) NOT NULL,
  public_ip VARCHAR(64),
  tenant_id VARCHAR(64),
  deleted TINYINT(1) NOT NULL DEFAULT 0
);
