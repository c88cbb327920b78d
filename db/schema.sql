-- Schema of the platform service: the tables and columns that the SQL in src/ names.
CREATE DATABASE IF NOT EXISTS platform DEFAULT CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS test DEFAULT CHARACTER SET utf8mb4;

-- 渠道的服务器列表; urls 为 '|' 分隔的各ISP地址, urls + '/' + Interface 为充值服务器地址
CREATE TABLE IF NOT EXISTS platform.t_ptserver (
  Id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ptid VARCHAR(32) NOT NULL,
  serverid INT NOT NULL,
  servername VARCHAR(64) NOT NULL DEFAULT '',
  starttime DATETIME NOT NULL,
  status INT NOT NULL DEFAULT 3,
  urls VARCHAR(255) NOT NULL DEFAULT '',
  serverport INT NOT NULL DEFAULT 0,
  MaintainTxt VARCHAR(255) NOT NULL DEFAULT '',
  MaintainStarTime VARCHAR(32) NOT NULL DEFAULT '',
  MaintainTerminalTime VARCHAR(32) NOT NULL DEFAULT '',
  Interface VARCHAR(128) NOT NULL DEFAULT ''
);

-- 各服在线人数; sid 为 t_ptserver.Id, mapnum 为 '地图,人数|地图,人数'
CREATE TABLE IF NOT EXISTS platform.t_serverchongzhi (
  sid INT NOT NULL PRIMARY KEY,
  onlinenum INT NOT NULL DEFAULT 0,
  mapnum VARCHAR(1024) NOT NULL DEFAULT ''
);

-- 内部测试IP, devip 为逗号分隔
CREATE TABLE IF NOT EXISTS platform.t_devip (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ptid VARCHAR(32) NOT NULL,
  devip VARCHAR(1024) NOT NULL DEFAULT ''
);

-- 充值订单
CREATE TABLE IF NOT EXISTS platform.t_plat_chongzhi (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  ptid VARCHAR(32) NOT NULL,
  serverid INT NOT NULL,
  userid VARCHAR(128) NOT NULL,
  inputtime DATETIME NOT NULL,
  order_no VARCHAR(64) NOT NULL,
  state VARCHAR(255) NOT NULL,
  pre_amount VARCHAR(32) NOT NULL DEFAULT '',
  amount VARCHAR(32) NOT NULL DEFAULT '',
  plat_order_no VARCHAR(128) NOT NULL DEFAULT '',
  platName VARCHAR(32) NOT NULL DEFAULT '',
  Ip VARCHAR(64) NOT NULL DEFAULT '',
  UNIQUE KEY (order_no)
);

-- QQ充值失败记录(补单用)
CREATE TABLE IF NOT EXISTS test.t_yyb (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  cSource TEXT NOT NULL,
  ip VARCHAR(64) NOT NULL DEFAULT '',
  err VARCHAR(255) NOT NULL DEFAULT '',
  localip VARCHAR(64) NOT NULL DEFAULT '',
  channel VARCHAR(32) NOT NULL DEFAULT '',
  regtime DATETIME NOT NULL,
  flag INT NOT NULL DEFAULT 0
);

CREATE USER IF NOT EXISTS 'platform'@'localhost' IDENTIFIED BY 'platform';
CREATE USER IF NOT EXISTS 'platform'@'127.0.0.1' IDENTIFIED BY 'platform';
GRANT ALL ON platform.* TO 'platform'@'localhost', 'platform'@'127.0.0.1';
GRANT ALL ON test.* TO 'platform'@'localhost', 'platform'@'127.0.0.1';
