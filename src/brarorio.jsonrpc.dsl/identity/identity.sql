-- Identity schema that CUser reads (MariaDB): users, roles, a user's roles, registered objects
-- and the rights a role or a user has on them.
CREATE TABLE IF NOT EXISTS mnuser (
  id INT AUTO_INCREMENT PRIMARY KEY,
  login VARCHAR(255) NOT NULL,
  password VARCHAR(255) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin NOT NULL,
  email VARCHAR(255) NULL,
  name VARCHAR(255) NULL
);

CREATE TABLE IF NOT EXISTS mnrole (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS mnuserrole (
  id INT AUTO_INCREMENT PRIMARY KEY,
  mnuserid INT NOT NULL,
  mnroleid INT NOT NULL
);

CREATE TABLE IF NOT EXISTS mnregobject (
  id INT AUTO_INCREMENT PRIMARY KEY,
  name VARCHAR(255) NOT NULL
);

CREATE TABLE IF NOT EXISTS mnroleright (
  id INT AUTO_INCREMENT PRIMARY KEY,
  mnroleid INT NULL,
  mnuserid INT NULL,
  mnregobject INT NOT NULL,
  `add` TINYINT NULL,
  `delete` TINYINT NULL,
  `select` TINYINT NULL,
  `execute` TINYINT NULL,
  visible TINYINT NULL,
  readonly TINYINT NULL
);
