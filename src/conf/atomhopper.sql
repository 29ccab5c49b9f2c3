-- CBU database: the tables and columns that atomhopper reads and updates.
CREATE TABLE IF NOT EXISTS users (
  id INT AUTO_INCREMENT PRIMARY KEY,
  username VARCHAR(255) NOT NULL UNIQUE,
  password VARCHAR(255) NOT NULL, -- salt:hash in hex, PBKDF2-SHA256 of 32 bytes, 600000 rounds
  cloud_account_id INT,
  identity_token VARCHAR(255),
  enabled TINYINT(1) NOT NULL DEFAULT 1
);
ALTER TABLE users MODIFY password VARCHAR(255) NOT NULL; -- a table made when it held SHA2(password, 256)

CREATE TABLE IF NOT EXISTS machine_agents (
  id INT AUTO_INCREMENT PRIMARY KEY,
  server_id VARCHAR(64) NOT NULL,
  public_ip VARCHAR(64),
  tenant_id VARCHAR(64),
  deleted TINYINT(1) NOT NULL DEFAULT 0
);
