-- Sample rows for trying the site (scripts/start): two open servers of platform 1, their online counts,
-- and one dev IP. urls + '/' + Interface points the charge calls at the stand-in (stubs/StandIn).
DELETE FROM platform.t_ptserver WHERE ptid = '1';
DELETE FROM platform.t_devip WHERE ptid = '1';
INSERT INTO platform.t_ptserver (Id, ptid, serverid, servername, starttime, status, urls, serverport, Interface) VALUES
  (1, '1', 1001, 's1', '2026-01-01 10:00:00', 3, '127.0.0.1:8800', 9001, 'game1001'),
  (2, '1', 1002, 's2', '2026-06-01 10:00:00', 3, '127.0.0.1:8800', 9002, 'game1002');
REPLACE INTO platform.t_serverchongzhi (sid, onlinenum, mapnum) VALUES (1, 1200, '1,80|2,90'), (2, 300, '1,50');
INSERT INTO platform.t_devip (ptid, devip) VALUES ('1', '127.0.0.2');
