-- 替身：ERP 数据库（SQL Server）在 MariaDB 上的最简可用形式：本程序各作业用到的表、函数与存储过程。
-- 由 erpdb.sh 每次启动时重新载入。

-- 定时作业的设置（各 *Para 过程读它）：CompanyID 为空串表示全局作业。
CREATE TABLE BC_Bas_JobSetting (
  JobName VARCHAR(50) NOT NULL,
  CompanyID VARCHAR(10) NOT NULL DEFAULT '',
  IsRun TINYINT(1) NOT NULL DEFAULT 1,
  MINUTE INT NOT NULL DEFAULT 0,
  UserID VARCHAR(20) NULL,
  LastUpdateDTM DATETIME NULL,
  PRIMARY KEY (JobName, CompanyID)
);

CREATE TABLE Sys_ParameterDetail (
  CompanyID VARCHAR(10) NOT NULL,
  SysParaID VARCHAR(10) NULL,
  SysParaCode VARCHAR(20) NULL,
  SysParaName NVARCHAR(100) NULL,
  SysParaValue NVARCHAR(500) NULL
);

CREATE TABLE Sys_User (
  UserID VARCHAR(20) NOT NULL PRIMARY KEY,
  UserCode VARCHAR(20) NULL,
  UserName NVARCHAR(50) NULL
);

-- 公司的查询库（cxk）连接；服务器为空时用主库。
CREATE TABLE Sys_Too_AccountMaster (
  CompanyID VARCHAR(10) NOT NULL PRIMARY KEY,
  cxkSrvName VARCHAR(100) NULL,
  CxkDBName VARCHAR(100) NULL,
  cxkUserName VARCHAR(50) NULL,
  CxkUserPwd VARCHAR(200) NULL
);

-- 网单（订单）主表
CREATE TABLE BC_Sal_OrderMaster (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  ShopID VARCHAR(20) NULL,
  ShopBillNo VARCHAR(100) NULL,
  BuyerCode NVARCHAR(100) NULL,
  BillDate DATETIME NULL,
  BillStatus INT NOT NULL DEFAULT 0,
  SaleType INT NOT NULL DEFAULT 0,
  StockID VARCHAR(20) NULL,
  CheckDate DATETIME NULL,
  PayAmount DECIMAL(18,2) NULL,
  LabelName NVARCHAR(500) NULL,
  OutBillNo VARCHAR(40) NULL,
  OnlineType INT NOT NULL DEFAULT 0,
  SourceType INT NOT NULL DEFAULT 0,
  IsConsign TINYINT(1) NOT NULL DEFAULT 0,
  PickStatus INT NULL,
  BuyerMobileTel NVARCHAR(60) NULL,
  BuyerTel NVARCHAR(60) NULL,
  ConsigneeName NVARCHAR(60) NULL,
  Address NVARCHAR(250) NULL,
  Province NVARCHAR(60) NULL,
  City NVARCHAR(60) NULL,
  Area NVARCHAR(60) NULL,
  ReturnStockID VARCHAR(20) NULL,
  IsReturnOrder TINYINT(1) NOT NULL DEFAULT 0,
  IsLock TINYINT(1) NOT NULL DEFAULT 0,
  SendEdiLock TINYINT(1) NOT NULL DEFAULT 0,
  PersonnelID VARCHAR(20) NULL,
  VendCustID VARCHAR(20) NULL,
  SellRemark NVARCHAR(1000) NULL,
  SendContact_ID VARCHAR(20) NULL,
  CancelContact_ID VARCHAR(20) NULL,
  TranType INT NOT NULL DEFAULT 0,
  PayAmountBakUp DECIMAL(18,2) NULL,
  OperStatus INT NOT NULL DEFAULT 0,
  ExpressType VARCHAR(20) NULL,
  O2OShopID VARCHAR(20) NULL,
  AuditResult NVARCHAR(1000) NULL,
  Warning NVARCHAR(1000) NULL,
  ModifyDTM DATETIME NULL,
  PRIMARY KEY (CompanyID, BillNo)
);

-- 订单明细
CREATE TABLE BC_Sal_OrderDetail (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  MaterialID VARCHAR(20) NULL,
  MaterialCode VARCHAR(40) NULL,
  MaterialShortName NVARCHAR(100) NULL,
  Qty INT NOT NULL DEFAULT 0,
  Discount DECIMAL(9,4) NULL,
  RetailPrice DECIMAL(18,2) NULL,
  Amount DECIMAL(18,2) NULL,
  IsPresentGood TINYINT(1) NOT NULL DEFAULT 0,
  RefundStatus VARCHAR(40) NULL,
  RefundNo VARCHAR(40) NULL,
  OrderRefundFlgID VARCHAR(20) NULL,
  SourceBillNo VARCHAR(40) NULL,
  ShopBillNo VARCHAR(100) NULL
);

-- 订单的尺码明细
CREATE TABLE BC_Sal_OrderSize (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  Sequence INT NOT NULL DEFAULT 1,
  MaterialID VARCHAR(20) NULL,
  SizeID VARCHAR(20) NULL,
  Qty INT NOT NULL DEFAULT 0
);

-- 退货单与其原订单
CREATE TABLE BC_Sal_Returninfo (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  SourceBillNo VARCHAR(40) NULL
);

-- 仓库库存
CREATE TABLE SD_Inv_Stock (
  CompanyID VARCHAR(10) NOT NULL,
  StockID VARCHAR(20) NOT NULL,
  MaterialID VARCHAR(20) NOT NULL,
  SizeID VARCHAR(20) NOT NULL,
  Qty INT NOT NULL DEFAULT 0,
  PRIMARY KEY (CompanyID, StockID, MaterialID, SizeID)
);

-- 分仓规则：每条规则的各仓按 sequence 分组，组内按 Priority 先后；StockID 为空的规则没有仓。
CREATE TABLE BC_Bas_StockRuleSetting (
  CompanyID VARCHAR(10) NOT NULL,
  RuleID VARCHAR(20) NOT NULL,
  ShopID VARCHAR(20) NULL,
  sequence VARCHAR(5) NOT NULL DEFAULT '1',
  StockID VARCHAR(20) NULL,
  Priority INT NOT NULL DEFAULT 1,
  allowused TINYINT(1) NOT NULL DEFAULT 1,
  CheckState TINYINT(1) NOT NULL DEFAULT 1
);

-- 分仓日志
CREATE TABLE BC_Log_SalStockRule (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  CompanyID VARCHAR(10) NULL,
  BillNo VARCHAR(40) NULL,
  RuleID VARCHAR(20) NULL,
  StockID VARCHAR(20) NULL,
  Msg NVARCHAR(4000) NULL,
  AddDTM DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- 店铺、公司与平台会话
CREATE TABLE Bas_Shop (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  ShopName NVARCHAR(100) NULL,
  SellCode NVARCHAR(100) NULL,
  OnlineType INT NOT NULL DEFAULT 0,
  StockID VARCHAR(20) NULL,
  ShopType VARCHAR(5) NOT NULL DEFAULT '1',
  AllowUsed TINYINT(1) NOT NULL DEFAULT 1,
  CheckState TINYINT(1) NOT NULL DEFAULT 1,
  lan INT NOT NULL DEFAULT 0,
  PRIMARY KEY (CompanyID, ShopID)
);

CREATE TABLE Bas_Company (
  CompanyID VARCHAR(10) NOT NULL PRIMARY KEY,
  CompanyCode VARCHAR(20) NULL
);

CREATE TABLE BC_Bas_Session (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  Appkey VARCHAR(50) NULL,
  AppSecret VARCHAR(100) NULL,
  APIUrl VARCHAR(200) NULL,
  Nick NVARCHAR(100) NULL,
  SessionKey VARCHAR(200) NULL,
  ShopType VARCHAR(5) NULL,
  EtsCustomerCode VARCHAR(50) NULL,
  OnLineTypeDesc VARCHAR(5) NULL,
  PRIMARY KEY (CompanyID, ShopID)
);

-- 货品与货品价格
CREATE TABLE SD_Mat_Material (
  MaterialID VARCHAR(20) NOT NULL PRIMARY KEY,
  MaterialCode VARCHAR(40) NOT NULL
);

CREATE TABLE SD_Mat_MaterialParam (
  CompanyID VARCHAR(10) NOT NULL,
  MaterialID VARCHAR(20) NOT NULL,
  RetailPrice DECIMAL(18,2) NULL
);

-- 按省份的默认物流公司；Province 为空的是全公司默认。
CREATE TABLE BC_Bas_ExpressArea (
  CompanyID VARCHAR(10) NOT NULL,
  Province NVARCHAR(60) NULL,
  VendCustID VARCHAR(20) NOT NULL
);

-- 自动审核规则：按线上平台类型匹配订单；Act* 为限购设置。
CREATE TABLE BC_Bas_AuditRule (
  CompanyID VARCHAR(10) NOT NULL,
  RuleID VARCHAR(20) NOT NULL,
  OnlineType INT NOT NULL,
  AuditUserID VARCHAR(20) NULL,
  isNotUpdate VARCHAR(1) NOT NULL DEFAULT '0',
  allowused TINYINT(1) NOT NULL DEFAULT 1,
  ActBegin VARCHAR(20) NULL,
  ActEnd VARCHAR(20) NULL,
  ActNum INT NULL,
  NearDay INT NULL,
  PRIMARY KEY (CompanyID, RuleID)
);

-- 自动审核日志
CREATE TABLE BC_Log_AuditSal (
  CompanyID VARCHAR(10) NULL,
  BillNo VARCHAR(40) NULL,
  ShopID VARCHAR(20) NULL,
  AuditResult NVARCHAR(1000) NULL,
  ErrorType INT NULL,
  Warning NVARCHAR(1000) NULL,
  AddDtm DATETIME NULL,
  CurrentID CHAR(36) NULL,
  RuleID VARCHAR(20) NULL,
  StartDTM DATETIME NULL,
  EndDTM DATETIME NULL,
  AuditUserID VARCHAR(20) NULL,
  SalModifyDTM DATETIME NULL
);

-- 电商平台的替身：平台上的交易与退款，以及回传给平台的内容
CREATE TABLE Platform_Trade (
  Nick NVARCHAR(100) NOT NULL,
  Tid VARCHAR(100) NOT NULL,
  Status VARCHAR(40) NOT NULL,
  BuyerNick NVARCHAR(100) NULL,
  PayAmount DECIMAL(18,2) NULL,
  Modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PayTime DATETIME NULL,
  ReceiverName NVARCHAR(60) NULL,
  ReceiverAddress NVARCHAR(250) NULL,
  ReceiverMobile VARCHAR(30) NULL,
  OuterId VARCHAR(40) NULL,
  SizeID VARCHAR(20) NULL,
  Qty INT NOT NULL DEFAULT 1,
  PRIMARY KEY (Nick, Tid)
);

-- 平台上的商品：OuterId 为货号；StockID 用于按仓同步库存。
CREATE TABLE Platform_Item (
  Nick NVARCHAR(100) NOT NULL,
  NumIid VARCHAR(40) NOT NULL,
  OuterId VARCHAR(40) NULL,
  SizeID VARCHAR(20) NULL,
  StockID VARCHAR(20) NULL,
  Qty INT NOT NULL DEFAULT 0,
  Modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (Nick, NumIid)
);

CREATE TABLE Platform_Refund (
  Nick NVARCHAR(100) NOT NULL,
  RefundNo VARCHAR(40) NOT NULL,
  Tid VARCHAR(100) NULL,
  Status VARCHAR(40) NOT NULL,
  Modified DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  PRIMARY KEY (Nick, RefundNo)
);

-- 淘宝开放平台：卖家的会话、开通消息服务的卖家、消息分组、排队的消息（queued、delivered、confirmed、failed）
CREATE TABLE Platform_Seller (
  Nick NVARCHAR(100) NOT NULL PRIMARY KEY,
  SessionKey VARCHAR(200) NOT NULL
);

CREATE TABLE Platform_TmcUser (
  AppKey VARCHAR(50) NOT NULL,
  Nick NVARCHAR(100) NOT NULL,
  PRIMARY KEY (AppKey, Nick)
);

CREATE TABLE Platform_TmcGroup (
  AppKey VARCHAR(50) NOT NULL,
  GroupName VARCHAR(50) NOT NULL,
  Nick NVARCHAR(100) NOT NULL
);

CREATE TABLE Platform_TmcMessage (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  AppKey VARCHAR(50) NOT NULL,
  UserNick NVARCHAR(100) NOT NULL,
  Topic VARCHAR(100) NULL,
  Content NVARCHAR(2000) NULL,
  Status VARCHAR(20) NOT NULL DEFAULT 'queued'
);

CREATE TABLE Platform_Post (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  Nick NVARCHAR(100) NULL,
  Kind VARCHAR(20) NOT NULL,
  No VARCHAR(100) NULL,
  Action VARCHAR(40) NULL,
  Body NVARCHAR(2000) NULL,
  AddDTM DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- 商品缓存
CREATE TABLE BC_Bas_MerchInfoCache (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  NumIid VARCHAR(40) NOT NULL,
  OuterId VARCHAR(40) NULL,
  SizeID VARCHAR(20) NULL,
  Qty INT NOT NULL DEFAULT 0,
  Modified DATETIME NULL,
  PRIMARY KEY (CompanyID, ShopID, NumIid)
);

-- 库存同步方案：方案的店铺、仓库、时间段与间隔
CREATE TABLE BC_Inv_SyncPlan (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  MatFilter NVARCHAR(500) NULL,
  InvMode VARCHAR(10) NOT NULL DEFAULT '0',
  InvTimeAction VARCHAR(1) NOT NULL DEFAULT '0',
  InvBegin TIME NULL,
  InvEnd TIME NULL,
  `Interval` INT NOT NULL DEFAULT 10,
  IsInvQtyGroupByStock TINYINT(1) NOT NULL DEFAULT 0,
  AllowUsed TINYINT(1) NOT NULL DEFAULT 1,
  PRIMARY KEY (CompanyID, BillNo)
);

CREATE TABLE BC_Inv_SyncPlanStock (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  StockID VARCHAR(20) NOT NULL
);

-- 店铺或方案最近一次同步库存的时间
CREATE TABLE BC_Inv_UpdateTime (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  BillNo VARCHAR(40) NOT NULL DEFAULT '',
  LastUpdateTime DATETIME NOT NULL,
  PRIMARY KEY (CompanyID, ShopID, BillNo)
);

-- 自动调配库存：公司的库存按比例分给这些店铺
CREATE TABLE BC_Inv_AutoResetShop (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  Ratio INT NOT NULL,
  PRIMARY KEY (CompanyID, ShopID)
);

-- 下载到 ERP 的退款单，与各店铺下载退款的日志
CREATE TABLE BC_Sal_Refund (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  RefundNo VARCHAR(40) NOT NULL,
  Tid VARCHAR(100) NULL,
  Status VARCHAR(40) NULL,
  ModifyDTM DATETIME NULL,
  PRIMARY KEY (CompanyID, ShopID, RefundNo)
);

CREATE TABLE BC_Log_Refund (
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  RefundCount INT NOT NULL DEFAULT 0,
  AddDTM DATETIME NOT NULL
);

-- 订单下载日志（BC_Log）
CREATE TABLE BC_Log (
  BC_Log_LogID CHAR(36) NOT NULL PRIMARY KEY,
  Nick NVARCHAR(500) NULL,
  ShopID VARCHAR(20) NULL,
  CompanyID VARCHAR(20) NULL,
  ModifyDTM DATETIME NULL,
  Type INT NULL,
  Msg NVARCHAR(3000) NULL,
  IsAotuo TINYINT(1) NULL
);

-- 订单处理日志
CREATE TABLE BC_Log_Order (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  CompanyID VARCHAR(10) NULL,
  UserID VARCHAR(20) NULL,
  BillNo VARCHAR(40) NULL,
  Msg NVARCHAR(4000) NULL,
  BillType INT NULL,
  AddDTM DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

CREATE TABLE BC_Sal_OrderReceipt (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  UseAmount DECIMAL(18,2) NOT NULL DEFAULT 0
);

-- 订单的库存标签（RuleType 2 为退换货生效后待刷新的可用库存标签）
CREATE TABLE BC_Sal_OrderLabel (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  RuleType INT NOT NULL,
  LabelName NVARCHAR(50) NOT NULL
);

-- 平台下载的原始订单，待批量转换为网单
CREATE TABLE BC_Sal_OrderDownd (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NULL,
  ShopBillNo VARCHAR(100) NOT NULL,
  BuyerCode NVARCHAR(100) NULL,
  PayAmount DECIMAL(18,2) NULL,
  DowndDTM DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  BillNo VARCHAR(40) NULL
);

-- 订单分页下载的进度：每次下载一行
CREATE TABLE BC_Log_SalDownd (
  ID INT AUTO_INCREMENT PRIMARY KEY,
  CompanyID VARCHAR(10) NOT NULL,
  ShopID VARCHAR(20) NOT NULL,
  OnlineType VARCHAR(5) NULL,
  Status VARCHAR(40) NOT NULL DEFAULT '',
  StartDTM DATETIME NOT NULL,
  EndDTM DATETIME NOT NULL,
  MinPageIndex INT NOT NULL DEFAULT 1,
  MaxPageIndex INT NOT NULL DEFAULT 1,
  PageSize INT NOT NULL DEFAULT 50,
  TotalCount INT NOT NULL DEFAULT 0,
  SpanSeconds INT NOT NULL DEFAULT 300,
  AddDTM DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- 提货单与待生成 POS 销售的提货单
CREATE TABLE SD_Inv_PickUpMaster (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  SourceBillNo VARCHAR(40) NULL,
  PRIMARY KEY (CompanyID, BillNo)
);

CREATE TABLE SD_Inv_PickUp_ToCreatePos (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  UserID VARCHAR(20) NULL,
  isCreate TINYINT(1) NULL DEFAULT 0,
  ModifyDTM DATETIME NULL,
  OutBillNo VARCHAR(40) NULL,
  Remark NVARCHAR(2000) NULL,
  PRIMARY KEY (CompanyID, BillNo)
);

-- POS 销售单
CREATE TABLE SD_Pos_SaleMaster (
  CompanyID VARCHAR(10) NOT NULL,
  BillNo VARCHAR(40) NOT NULL,
  SourceBillNo VARCHAR(40) NULL,
  UserID VARCHAR(20) NULL,
  BillDate DATETIME NULL,
  PayAmount DECIMAL(18,2) NULL,
  PRIMARY KEY (CompanyID, BillNo)
);

DELIMITER //

-- 提货单生成 POS 销售单，网单记下 OutBillNo；失败时报错。
CREATE PROCEDURE spBC_NetOrderToPosSale(OUT RetVal INT, IN CompanyID VARCHAR(10), IN BillNo VARCHAR(40), IN UserID VARCHAR(20), IN FormLang VARCHAR(2))
BEGIN
  DECLARE src VARCHAR(40);
  DECLARE posno VARCHAR(40) DEFAULT CONCAT('POS', BillNo);
  SELECT p.SourceBillNo INTO src FROM SD_Inv_PickUpMaster p WHERE p.CompanyID = CompanyID AND p.BillNo = BillNo;
  IF src IS NULL THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '提货单不存在！';
  END IF;
  IF NOT EXISTS (SELECT 1 FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo = src) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '提货单的网单不存在！';
  END IF;
  INSERT INTO SD_Pos_SaleMaster (CompanyID, BillNo, SourceBillNo, UserID, BillDate) VALUES (CompanyID, posno, src, UserID, NOW());
  UPDATE BC_Sal_OrderMaster o SET o.OutBillNo = posno WHERE o.CompanyID = CompanyID AND o.BillNo = src;
  SET RetVal = 0;
END //

-- 订单的标签名：其各标签名按规则类型连起来。
CREATE FUNCTION fn_BC_GetOrderLabelName(CompanyID VARCHAR(10), BillNo VARCHAR(40)) RETURNS NVARCHAR(500)
READS SQL DATA
BEGIN
  RETURN (SELECT IFNULL(GROUP_CONCAT(l.LabelName ORDER BY l.RuleType SEPARATOR ','), '')
          FROM BC_Sal_OrderLabel l WHERE l.CompanyID = CompanyID AND l.BillNo = BillNo);
END //

-- 退换货订单生效后刷新可用库存：无结果集为成功，有行为错误信息。
CREATE PROCEDURE spBC_RefreshOrderLabel(IN CompanyID VARCHAR(20), IN BillNo VARCHAR(40), IN StockID VARCHAR(20))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo = BillNo
                 AND o.StockID = StockID AND o.BillStatus = 4) THEN
    SELECT '订单不存在或未生效！' AS msg;
  END IF;
END //

CREATE PROCEDURE spBC_SalOrderConvertPara()
BEGIN
  SELECT j.IsRun, j.MINUTE FROM BC_Bas_JobSetting j WHERE j.JobName = 'SalOrderConvert' AND j.CompanyID = '';
END //

-- 下载的平台订单批量转换为网单。
CREATE PROCEDURE spBC_SalOrderMasterBitConvertSalAotuo()
BEGIN
  UPDATE BC_Sal_OrderDownd d SET d.BillNo = CONCAT('NS', LPAD(d.ID, 8, '0')) WHERE d.BillNo IS NULL;
  INSERT INTO BC_Sal_OrderMaster (CompanyID, BillNo, ShopID, ShopBillNo, BuyerCode, BillDate, BillStatus, PayAmount, ModifyDTM)
  SELECT d.CompanyID, d.BillNo, d.ShopID, d.ShopBillNo, d.BuyerCode, d.DowndDTM, 0, d.PayAmount, NOW()
  FROM BC_Sal_OrderDownd d
  WHERE NOT EXISTS (SELECT 1 FROM BC_Sal_OrderMaster o WHERE o.CompanyID = d.CompanyID AND o.BillNo = d.BillNo);
END //

CREATE PROCEDURE spBC_LogClearSalDownd()
BEGIN
  DELETE FROM BC_Log_SalDownd WHERE AddDTM < NOW() - INTERVAL 30 DAY;
END //

CREATE PROCEDURE spBC_RefAmountOrderToPosSaleAutuoPara()
BEGIN
  SELECT j.IsRun, j.MINUTE, j.LastUpdateDTM FROM BC_Bas_JobSetting j WHERE j.JobName = 'RefAmountOrderToPosSaleAutuo' AND j.CompanyID = '';
END //

-- 自动冲账：网单的收款冲抵其 POS 销售单，并记下本次时间。
CREATE PROCEDURE spBC_RefAmountOrderToPosSaleAutuo()
BEGIN
  UPDATE SD_Pos_SaleMaster p
    JOIN BC_Sal_OrderMaster o ON o.CompanyID = p.CompanyID AND o.OutBillNo = p.BillNo
    JOIN (SELECT r.CompanyID, r.BillNo, SUM(r.UseAmount) AS Amount FROM BC_Sal_OrderReceipt r GROUP BY r.CompanyID, r.BillNo) r
      ON r.CompanyID = o.CompanyID AND r.BillNo = o.BillNo
  SET p.PayAmount = r.Amount
  WHERE p.PayAmount IS NULL;
  UPDATE BC_Bas_JobSetting j SET j.LastUpdateDTM = NOW() WHERE j.JobName = 'RefAmountOrderToPosSaleAutuo' AND j.CompanyID = '';
END //

CREATE PROCEDURE spBC_WriteOrderLog(IN CompanyID VARCHAR(10), IN UserID VARCHAR(20), IN BillNo VARCHAR(40), IN Msg NVARCHAR(4000), IN BillType INT)
BEGIN
  INSERT INTO BC_Log_Order (CompanyID, UserID, BillNo, Msg, BillType, AddDTM) VALUES (CompanyID, UserID, BillNo, Msg, BillType, NOW());
END //

-- 按公司设置的定时作业的各公司设置
CREATE PROCEDURE BC_JobCompanySettings(IN Job VARCHAR(50))
BEGIN
  SELECT j.CompanyID AS companyid, j.UserID, j.IsRun, j.MINUTE FROM BC_Bas_JobSetting j WHERE j.JobName = Job AND j.CompanyID <> '';
END //

CREATE PROCEDURE spBC_SalForAutoPosSettingPara()
BEGIN
  CALL BC_JobCompanySettings('SalForAutoPos');
END //

-- 已审核、未出库的代销订单
CREATE PROCEDURE spBC_GetSalForAutoPos(IN CompanyID VARCHAR(10))
BEGIN
  SELECT o.CompanyID AS companyid, o.BillNo AS billno FROM BC_Sal_OrderMaster o
  WHERE o.CompanyID = CompanyID AND o.IsConsign = 1 AND o.SaleType = 0 AND o.BillStatus = 1 AND o.OutBillNo IS NULL
  ORDER BY o.BillNo;
END //

-- 代销订单出库到 POS：扣仓库库存，生成 POS 销售单，拣货状态为已完成。
-- 返回 flag 表（BillNo, PickStatus）与 RetVal 表；不能出库时只返回原因。
CREATE PROCEDURE spBC_SalToPos(IN companyid VARCHAR(10), IN billno VARCHAR(40), IN UserID VARCHAR(20), IN FormLang VARCHAR(2))
proc: BEGIN
  DECLARE stock VARCHAR(20);
  DECLARE posno VARCHAR(40) DEFAULT CONCAT('POS', billno);
  SELECT o.StockID INTO stock FROM BC_Sal_OrderMaster o
  WHERE o.CompanyID = companyid AND o.BillNo = billno AND o.OutBillNo IS NULL;
  IF stock IS NULL THEN
    SELECT '订单不存在、没有仓库或已出库！' AS RetVal;
    LEAVE proc;
  END IF;
  IF EXISTS (SELECT 1 FROM BC_Sal_OrderSize s
             LEFT JOIN SD_Inv_Stock k ON k.CompanyID = s.CompanyID AND k.StockID = stock AND k.MaterialID = s.MaterialID AND k.SizeID = s.SizeID
             WHERE s.CompanyID = companyid AND s.BillNo = billno AND IFNULL(k.Qty, 0) < s.Qty) THEN
    SELECT '库存不足，不能出库！' AS RetVal;
    LEAVE proc;
  END IF;
  UPDATE SD_Inv_Stock k JOIN BC_Sal_OrderSize s ON k.CompanyID = s.CompanyID AND k.MaterialID = s.MaterialID AND k.SizeID = s.SizeID
  SET k.Qty = k.Qty - s.Qty
  WHERE s.CompanyID = companyid AND s.BillNo = billno AND k.StockID = stock;
  INSERT INTO SD_Pos_SaleMaster (CompanyID, BillNo, SourceBillNo, UserID, BillDate) VALUES (companyid, posno, billno, UserID, NOW());
  UPDATE BC_Sal_OrderMaster o SET o.OutBillNo = posno, o.PickStatus = 7, o.ModifyDTM = NOW() WHERE o.CompanyID = companyid AND o.BillNo = billno;
  SELECT o.BillNo, o.PickStatus, 1 AS flag FROM BC_Sal_OrderMaster o WHERE o.CompanyID = companyid AND o.BillNo = billno;
  SELECT '0' AS RetVal;
END //

CREATE PROCEDURE spBC_AutoRetOrderToPosSaleSettingPara()
BEGIN
  CALL BC_JobCompanySettings('AutoRetOrderToPosSale');
END //

-- 已审核、未入库的代销退货单
CREATE PROCEDURE spBC_AutoRetOrderToPosSaleSearch(IN CompanyID VARCHAR(10))
BEGIN
  SELECT o.CompanyID AS companyid, o.BillNo AS billno FROM BC_Sal_OrderMaster o
  WHERE o.CompanyID = CompanyID AND o.IsConsign = 1 AND o.SaleType = 1 AND o.BillStatus = 1 AND o.OutBillNo IS NULL
  ORDER BY o.BillNo;
END //

-- 代销退货入库到 POS：原订单须已出库；加回仓库库存，生成 POS 退货单。选出一格："0" 或原因。
CREATE PROCEDURE spBC_RetSalToPos(OUT RetVal INT, IN CompanyID VARCHAR(10), IN BillNo VARCHAR(40), IN UserID VARCHAR(20), IN FormLang VARCHAR(2))
proc: BEGIN
  DECLARE stock VARCHAR(20);
  DECLARE posno VARCHAR(40) DEFAULT CONCAT('POS', BillNo);
  SET RetVal = -1;
  IF NOT EXISTS (SELECT 1 FROM BC_Sal_Returninfo r JOIN BC_Sal_OrderMaster s ON s.CompanyID = r.CompanyID AND s.BillNo = r.SourceBillNo
                 WHERE r.CompanyID = CompanyID AND r.BillNo = BillNo AND s.OutBillNo IS NOT NULL) THEN
    SELECT '原订单未出库，不能入库！';
    LEAVE proc;
  END IF;
  SELECT o.StockID INTO stock FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo = BillNo;
  INSERT INTO SD_Inv_Stock (CompanyID, StockID, MaterialID, SizeID, Qty)
  SELECT s.CompanyID, stock, s.MaterialID, s.SizeID, SUM(s.Qty) FROM BC_Sal_OrderSize s
  WHERE s.CompanyID = CompanyID AND s.BillNo = BillNo GROUP BY s.CompanyID, s.MaterialID, s.SizeID
  ON DUPLICATE KEY UPDATE Qty = SD_Inv_Stock.Qty + VALUES(Qty);
  INSERT INTO SD_Pos_SaleMaster (CompanyID, BillNo, SourceBillNo, UserID, BillDate) VALUES (CompanyID, posno, BillNo, UserID, NOW());
  UPDATE BC_Sal_OrderMaster o SET o.OutBillNo = posno, o.ModifyDTM = NOW() WHERE o.CompanyID = CompanyID AND o.BillNo = BillNo;
  SET RetVal = 0;
  SELECT '0';
END //

CREATE PROCEDURE spBC_StockRuleSettingForCheckInvPara()
BEGIN
  SELECT DISTINCT j.CompanyID AS companyid, j.IsRun, j.MINUTE FROM BC_Bas_JobSetting j
  JOIN BC_Bas_StockRuleSetting g ON g.CompanyID = j.CompanyID AND g.allowused = 1 AND g.CheckState = 1
  WHERE j.JobName = 'StockRuleSettingForCheckInv';
END //

-- 未审核、还没有仓的订单配上其店铺（或全部店铺）的启用规则与规则的第一组；第二个结果集是各规则各组的仓，按优先顺序。
CREATE PROCEDURE spBC_SetSalOrderStockIDByAreaForCheckInv(IN CompanyID VARCHAR(10), IN sourceInv VARCHAR(40))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS stockrule_orders;
  CREATE TEMPORARY TABLE stockrule_orders (companyid VARCHAR(10), billno VARCHAR(40), stockid VARCHAR(20), oldstockid VARCHAR(20),
    billstockid VARCHAR(20), flag TINYINT(1), msg VARCHAR(4000), ruleid VARCHAR(20), sequence VARCHAR(5), sourcetype VARCHAR(20), onlinetype INT);
  INSERT INTO stockrule_orders
  SELECT o.CompanyID, o.BillNo, o.StockID, o.StockID, o.StockID, 0, '',
    (SELECT g.RuleID FROM BC_Bas_StockRuleSetting g WHERE g.CompanyID = o.CompanyID AND g.allowused = 1 AND g.CheckState = 1
       AND (g.ShopID = o.ShopID OR g.ShopID IS NULL) ORDER BY g.ShopID IS NULL, g.RuleID LIMIT 1), NULL, o.SourceType, o.OnlineType
  FROM BC_Sal_OrderMaster o
  WHERE o.CompanyID = CompanyID AND o.BillStatus = 0 AND IFNULL(o.StockID, '') = '';
  DELETE FROM stockrule_orders WHERE ruleid IS NULL;
  UPDATE stockrule_orders t SET t.sequence = (SELECT MIN(g.sequence) FROM BC_Bas_StockRuleSetting g WHERE g.CompanyID = t.companyid AND g.RuleID = t.ruleid);
  SELECT * FROM stockrule_orders ORDER BY billno;
  SELECT g.RuleID AS ruleid, g.sequence, g.StockID AS stockid FROM BC_Bas_StockRuleSetting g
  WHERE g.CompanyID = CompanyID AND IFNULL(g.StockID, '') <> '' ORDER BY g.RuleID, g.sequence, g.Priority;
END //

-- 订单在各候选仓（逗号分隔）的库存检查数据：[尺码合计][明细][尺码][各仓库存][各仓信息]。
CREATE PROCEDURE spBC_StockRuleCheckInv(IN CompanyID VARCHAR(10), IN BillNo VARCHAR(40), IN StockIDs VARCHAR(4000))
BEGIN
  DECLARE message NVARCHAR(200) DEFAULT '';
  IF NOT EXISTS (SELECT 1 FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo = BillNo AND o.BillStatus = 0) THEN
    SET message = '订单不存在或已审核！';
  END IF;
  SELECT s.BillNo, s.MaterialID, s.SizeID, SUM(s.Qty) AS Qty, '' AS `#sizessum` FROM BC_Sal_OrderSize s
  WHERE s.CompanyID = CompanyID AND s.BillNo = BillNo GROUP BY s.BillNo, s.MaterialID, s.SizeID;
  SELECT d.CompanyID, d.BillNo, d.Sequence, d.MaterialID, d.MaterialCode, d.MaterialShortName, d.Qty, '' AS `#details` FROM BC_Sal_OrderDetail d
  WHERE d.CompanyID = CompanyID AND d.BillNo = BillNo ORDER BY d.Sequence;
  SELECT s.CompanyID, s.BillNo, s.Sequence, s.MaterialID, s.SizeID, s.Qty, '' AS `#sizes` FROM BC_Sal_OrderSize s
  WHERE s.CompanyID = CompanyID AND s.BillNo = BillNo ORDER BY s.Sequence;
  SELECT k.MaterialID, k.SizeID, k.Qty, k.StockID FROM SD_Inv_Stock k
  WHERE k.CompanyID = CompanyID AND FIND_IN_SET(k.StockID, StockIDs) > 0
    AND EXISTS (SELECT 1 FROM BC_Sal_OrderSize s WHERE s.CompanyID = CompanyID AND s.BillNo = BillNo AND s.MaterialID = k.MaterialID AND s.SizeID = k.SizeID);
  SELECT j.StockID, message AS RetMessage
  FROM JSON_TABLE(CONCAT('["', REPLACE(StockIDs, ',', '","'), '"]'), '$[*]' COLUMNS (StockID VARCHAR(20) PATH '$')) j;
END //

-- 提交分仓结果：flag 为 0 的订单用选中的仓，为 1 的记下原因。
CREATE PROCEDURE spBC_SetStockRuleSettingComit()
BEGIN
  UPDATE BC_Sal_OrderMaster o JOIN tmp_editbillno e ON e.companyid = o.CompanyID AND e.billno = o.BillNo
  SET o.StockID = e.StockID, o.ModifyDTM = NOW()
  WHERE IFNULL(e.flag, 0) = 0 AND IFNULL(e.StockID, '') <> '';
  INSERT INTO BC_Log_SalStockRule (CompanyID, BillNo, RuleID, StockID, Msg, AddDTM)
  SELECT e.companyid, e.billno, e.RuleID, e.StockID, e.msg, NOW() FROM tmp_editbillno e WHERE e.flag = 1;
END //

CREATE PROCEDURE spBC_LogClearSalStockRule()
BEGIN
  DELETE FROM BC_Log_SalStockRule WHERE AddDTM < NOW() - INTERVAL 30 DAY;
END //

-- 拆单：执行 Sql 中写入 #Temp… 表的语句，右单的明细行移到新订单，RetBillNo 为新单号。
CREATE PROCEDURE spBC_SplitOrder(OUT RetVal INT, IN CompanyID VARCHAR(10), IN `Sql` LONGTEXT, IN UserID VARCHAR(20), IN FormLang NVARCHAR(30),
  IN ischeck INT, OUT RetBillNo VARCHAR(40))
BEGIN
  DECLARE rest LONGTEXT DEFAULT REPLACE(`Sql`, '#Temp', 'tmp_Temp');
  DECLARE pos INT;
  DECLARE billno VARCHAR(40);
  SET RetVal = -1, RetBillNo = '';
  DROP TEMPORARY TABLE IF EXISTS tmp_TempLeftOrder, tmp_TempRightOrder, tmp_TempLeftSize, tmp_TempRightSize, split_master;
  CREATE TEMPORARY TABLE tmp_TempLeftOrder (CompanyID VARCHAR(10), BillNo VARCHAR(40), Sequence INT, MaterialID VARCHAR(20), MaterialCode VARCHAR(40), MaterialShortName NVARCHAR(100), Qty INT);
  CREATE TEMPORARY TABLE tmp_TempRightOrder LIKE tmp_TempLeftOrder;
  CREATE TEMPORARY TABLE tmp_TempLeftSize (CompanyID VARCHAR(10), BillNo VARCHAR(40), Sequence INT, MaterialID VARCHAR(20), SizeID VARCHAR(20), Qty INT);
  CREATE TEMPORARY TABLE tmp_TempRightSize LIKE tmp_TempLeftSize;
  WHILE TRIM(rest) <> '' DO
    SET rest = TRIM(rest), pos = LOCATE('Insert into', rest, 2);
    IF pos = 0 THEN SET pos = LENGTH(rest) + 1; END IF;
    EXECUTE IMMEDIATE LEFT(rest, pos - 1);
    SET rest = SUBSTRING(rest, pos);
  END WHILE;
  -- 只拆订单现在还有的明细行；同一张单被两处同时拆时，后到的等前一次提交，再无行可拆就不建单。
  START TRANSACTION;
  SELECT MIN(r.BillNo) INTO billno FROM tmp_TempRightOrder r
  JOIN BC_Sal_OrderDetail d ON d.CompanyID = r.CompanyID AND d.BillNo = r.BillNo AND d.Sequence = r.Sequence
  WHERE r.CompanyID = CompanyID AND r.Sequence NOT IN (SELECT l.Sequence FROM tmp_TempLeftOrder l) FOR UPDATE;
  IF billno IS NOT NULL THEN
    SET RetBillNo = CONCAT(billno, '-', 1 + (SELECT COUNT(*) FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo LIKE CONCAT(billno, '-%')));
    CREATE TEMPORARY TABLE split_master AS SELECT * FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo = billno;
    UPDATE split_master m SET m.BillNo = RetBillNo, m.StockID = NULL, m.ModifyDTM = NOW();
    INSERT INTO BC_Sal_OrderMaster SELECT * FROM split_master;
    UPDATE BC_Sal_OrderDetail d SET d.BillNo = RetBillNo
    WHERE d.CompanyID = CompanyID AND d.BillNo = billno AND d.Sequence IN (SELECT r.Sequence FROM tmp_TempRightOrder r)
      AND d.Sequence NOT IN (SELECT l.Sequence FROM tmp_TempLeftOrder l);
    UPDATE BC_Sal_OrderSize s SET s.BillNo = RetBillNo
    WHERE s.CompanyID = CompanyID AND s.BillNo = billno AND s.Sequence IN (SELECT r.Sequence FROM tmp_TempRightOrder r)
      AND s.Sequence NOT IN (SELECT l.Sequence FROM tmp_TempLeftOrder l);
    SET RetVal = 0;
  END IF;
  COMMIT;
END //

CREATE PROCEDURE spBC_SalOrderOtherPara()
BEGIN
  CALL BC_JobCompanySettings('SalOrderOther');
END //

-- 自动合并订单：同店铺、同买家、同收货人与地址的未审核订单并入单号最小的一张，其余删除；并成的订单 SourceType 为 1。
CREATE PROCEDURE spBC_AutoMergeOrder(IN CompanyID VARCHAR(10))
BEGIN
  DROP TEMPORARY TABLE IF EXISTS merge_map;
  CREATE TEMPORARY TABLE merge_map AS
  SELECT o.BillNo, t.Target, 100 * ROW_NUMBER() OVER (PARTITION BY t.Target ORDER BY o.BillNo) AS Shift
  FROM BC_Sal_OrderMaster o
  JOIN (SELECT MIN(m.BillNo) AS Target, m.ShopID, m.BuyerCode, m.ConsigneeName, m.Address FROM BC_Sal_OrderMaster m
        WHERE m.CompanyID = CompanyID AND m.BillStatus = 0 AND m.IsLock = 0 AND m.SaleType = 0 AND m.BuyerCode > ''
        GROUP BY m.ShopID, m.BuyerCode, m.ConsigneeName, m.Address HAVING COUNT(*) > 1) t
    ON t.ShopID <=> o.ShopID AND t.BuyerCode = o.BuyerCode AND t.ConsigneeName <=> o.ConsigneeName AND t.Address <=> o.Address
  WHERE o.CompanyID = CompanyID AND o.BillStatus = 0 AND o.IsLock = 0 AND o.SaleType = 0 AND o.BillNo <> t.Target;
  UPDATE BC_Sal_OrderDetail d JOIN merge_map x ON x.BillNo = d.BillNo SET d.BillNo = x.Target, d.Sequence = d.Sequence + x.Shift WHERE d.CompanyID = CompanyID;
  UPDATE BC_Sal_OrderSize s JOIN merge_map x ON x.BillNo = s.BillNo SET s.BillNo = x.Target, s.Sequence = s.Sequence + x.Shift WHERE s.CompanyID = CompanyID;
  UPDATE BC_Sal_OrderReceipt r JOIN merge_map x ON x.BillNo = r.BillNo SET r.BillNo = x.Target WHERE r.CompanyID = CompanyID;
  UPDATE BC_Sal_OrderMaster o
    JOIN (SELECT x.Target, SUM(m.PayAmount) AS Pay, SUM(m.PayAmountBakUp) AS Bak FROM merge_map x
          JOIN BC_Sal_OrderMaster m ON m.CompanyID = CompanyID AND m.BillNo = x.BillNo GROUP BY x.Target) a ON a.Target = o.BillNo
  SET o.PayAmount = o.PayAmount + a.Pay, o.PayAmountBakUp = o.PayAmountBakUp + a.Bak, o.SourceType = 1, o.ModifyDTM = NOW()
  WHERE o.CompanyID = CompanyID;
  DELETE o FROM BC_Sal_OrderMaster o JOIN merge_map x ON x.BillNo = o.BillNo WHERE o.CompanyID = CompanyID;
END //

-- 未审核、没有物流公司的订单按省份设默认物流公司，没有省份的用公司默认。
CREATE PROCEDURE spBC_SetSalOrderExpressIDByArea(IN CompanyID VARCHAR(10))
BEGIN
  UPDATE BC_Sal_OrderMaster o JOIN BC_Bas_ExpressArea e ON e.CompanyID = o.CompanyID AND e.Province = o.Province
  SET o.VendCustID = e.VendCustID, o.ModifyDTM = NOW()
  WHERE o.CompanyID = CompanyID AND o.BillStatus = 0 AND IFNULL(o.VendCustID, '') = '';
  UPDATE BC_Sal_OrderMaster o JOIN BC_Bas_ExpressArea e ON e.CompanyID = o.CompanyID AND IFNULL(e.Province, '') = ''
  SET o.VendCustID = e.VendCustID, o.ModifyDTM = NOW()
  WHERE o.CompanyID = CompanyID AND o.BillStatus = 0 AND IFNULL(o.VendCustID, '') = '';
END //

CREATE PROCEDURE spBC_AuditRuleSettings()
BEGIN
  SELECT r.CompanyID, r.RuleID, r.AuditUserID, u.UserName, r.isNotUpdate, r.OnlineType
  FROM BC_Bas_AuditRule r LEFT JOIN Sys_User u ON u.UserID = r.AuditUserID
  WHERE r.allowused = 1 ORDER BY r.CompanyID, r.RuleID;
END //

-- 公司里没有启用规则的平台类型的未审核订单，记下不自动审核的原因。
CREATE PROCEDURE spBC_NoBitAuditSalOrder(IN companyid VARCHAR(10), IN ruleid VARCHAR(20))
BEGIN
  UPDATE BC_Sal_OrderMaster o SET o.AuditResult = '没有匹配的自动审核规则！'
  WHERE o.CompanyID = companyid AND o.BillStatus = 0
    AND NOT EXISTS (SELECT 1 FROM BC_Bas_AuditRule r WHERE r.CompanyID = o.CompanyID AND r.OnlineType = o.OnlineType AND r.allowused = 1);
END //

-- 规则的未审核订单与规则的限购设置
CREATE PROCEDURE spBC_BitAuditSalOrder(IN companyid VARCHAR(10), IN ruleid VARCHAR(20))
BEGIN
  SELECT o.CompanyID, o.BillNo, o.SaleType, '' AS AuditResult, 0 AS ErrorType, '' AS Warning, s.SellCode, o.ShopID, o.ModifyDTM,
    o.OnlineType, o.BuyerMobileTel, o.BuyerTel, o.ConsigneeName, o.Address, o.Province, o.City, o.Area, o.BillDate, o.ReturnStockID,
    o.IsReturnOrder, o.BillStatus, o.IsLock, o.SendEdiLock, o.StockID, o.PersonnelID, o.VendCustID, o.SellRemark, o.SendContact_ID,
    o.CancelContact_ID, o.BuyerCode, o.ShopBillNo, o.SourceType, o.TranType, o.PayAmount, o.PayAmountBakUp, o.OperStatus,
    'BC_NetSalOrder' AS BillTypeID
  FROM BC_Sal_OrderMaster o
  JOIN BC_Bas_AuditRule r ON r.CompanyID = o.CompanyID AND r.RuleID = ruleid AND r.OnlineType = o.OnlineType
  LEFT JOIN Bas_Shop s ON s.CompanyID = o.CompanyID AND s.ShopID = o.ShopID
  WHERE o.CompanyID = companyid AND o.BillStatus = 0
  ORDER BY o.BillNo;
  SELECT r.ActBegin, r.ActEnd, r.ActNum, r.NearDay FROM BC_Bas_AuditRule r WHERE r.CompanyID = companyid AND r.RuleID = ruleid;
END //

-- 订单库存检查：库存不够的尺码行；公司参数 WF_StockWarn 为 1 时库存不足只警告（ParamValue）。
CREATE PROCEDURE spBC_CheckBill_WF(OUT RetVal INT, OUT ParamValue VARCHAR(10), IN CompanyID VARCHAR(10), IN BillNo VARCHAR(4000),
  IN BillTypeID VARCHAR(40), IN StockID VARCHAR(20), IN AuditType INT, IN FormLang VARCHAR(10))
BEGIN
  SET RetVal = 0;
  SET ParamValue = IFNULL((SELECT d.SysParaValue FROM Sys_ParameterDetail d WHERE d.CompanyID = CompanyID AND d.SysParaCode = 'WF_StockWarn' LIMIT 1), '0');
  SELECT z.BillNo AS billno, z.MaterialID, z.SizeID AS SizeName, IFNULL(k.Qty, 0) AS StockQty
  FROM (SELECT s.BillNo, s.MaterialID, s.SizeID, SUM(s.Qty) AS Qty FROM BC_Sal_OrderSize s
        WHERE s.CompanyID = CompanyID AND FIND_IN_SET(s.BillNo, BillNo) > 0 GROUP BY s.BillNo, s.MaterialID, s.SizeID) z
  LEFT JOIN SD_Inv_Stock k ON k.CompanyID = CompanyID AND k.StockID = StockID AND k.MaterialID = z.MaterialID AND k.SizeID = z.SizeID
  WHERE IFNULL(k.Qty, 0) < z.Qty;
END //

-- 限购：同一买家在活动期间（或近 NearDay 天）的其它订单数达到 ActNum 时不通过。
CREATE PROCEDURE spBC_AuditRuleCheckByActi(IN companyid VARCHAR(20), IN billno VARCHAR(40), IN ruleid VARCHAR(20), IN userid VARCHAR(20),
  IN ActBegin VARCHAR(20), IN ActEnd VARCHAR(20), IN ActNum INT, IN NearDay INT, IN BuyerMobileTel NVARCHAR(60), IN BuyerTel NVARCHAR(60),
  IN ConsigneeName NVARCHAR(60), IN Address NVARCHAR(250), IN Province NVARCHAR(60), IN City NVARCHAR(60), IN Area NVARCHAR(60), IN billdate DATETIME)
BEGIN
  DECLARE n INT;
  SELECT COUNT(*) INTO n FROM BC_Sal_OrderMaster o
  WHERE o.CompanyID = companyid AND o.BillNo <> billno AND o.BillStatus <> 8
    AND (o.BuyerMobileTel = BuyerMobileTel OR (o.ConsigneeName = ConsigneeName AND o.Address = Address))
    AND (NearDay IS NULL OR o.BillDate >= NOW() - INTERVAL NearDay DAY)
    AND (IFNULL(ActBegin, '') = '' OR o.BillDate >= ActBegin) AND (IFNULL(ActEnd, '') = '' OR o.BillDate <= ActEnd);
  IF n >= ActNum THEN
    SELECT '1' AS code, CONCAT('超过限购次数', ActNum, '！') AS msg;
  ELSE
    SELECT '0' AS code, '' AS msg;
  END IF;
END //

-- 同一买家的其它未审核订单
CREATE PROCEDURE spBC_AuditBillCheck(IN companyid VARCHAR(10), IN billno VARCHAR(40), IN BuyerCode NVARCHAR(100))
BEGIN
  SELECT o.BillNo AS billno FROM BC_Sal_OrderMaster o
  WHERE o.CompanyID = companyid AND o.BuyerCode = BuyerCode AND o.BillNo <> billno AND o.BillStatus = 0;
END //

-- 审核（AuditType 4 为生效）：订单的修改时间须与读出时相同，否则报错。
CREATE PROCEDURE spBC_AudiBitByService(OUT RetVal INT, IN CompanyID VARCHAR(10), IN BillNo VARCHAR(40), IN BillTypeID VARCHAR(40), IN UserID VARCHAR(20),
  IN StockID VARCHAR(20), IN AuditType INT, IN FormLang VARCHAR(10), IN ModifyDTM DATETIME)
BEGIN
  IF NOT EXISTS (SELECT 1 FROM BC_Sal_OrderMaster o WHERE o.CompanyID = CompanyID AND o.BillNo = BillNo AND o.ModifyDTM = ModifyDTM) THEN
    SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = '订单已被修改，请重新审核！';
  END IF;
  UPDATE BC_Sal_OrderMaster o SET o.BillStatus = IF(AuditType = 4, 4, 1), o.CheckDate = NOW(), o.ModifyDTM = NOW()
  WHERE o.CompanyID = CompanyID AND o.BillNo = BillNo;
  SET RetVal = 0;
END //

CREATE PROCEDURE SP_BC_GetShopBillNoInfo(IN companyid VARCHAR(10), IN billno VARCHAR(40))
BEGIN
  SELECT o.ShopBillNo, s.SellCode, o.OnlineType, o.ShopID, o.ShopBillNo AS OrderIds
  FROM BC_Sal_OrderMaster o JOIN Bas_Shop s ON s.CompanyID = o.CompanyID AND s.ShopID = o.ShopID
  WHERE o.CompanyID = companyid AND o.BillNo = billno;
END //

-- 退货单的退款行
CREATE PROCEDURE spBC_GetRefundInfo(IN companyid VARCHAR(10), IN billno VARCHAR(40))
BEGIN
  SELECT d.RefundNo AS refundNo, s.SellCode, o.ShopID, d.Amount AS PayAmount, d.MaterialCode AS erpCode
  FROM BC_Sal_OrderDetail d
  JOIN BC_Sal_OrderMaster o ON o.CompanyID = d.CompanyID AND o.BillNo = d.BillNo
  JOIN Bas_Shop s ON s.CompanyID = o.CompanyID AND s.ShopID = o.ShopID
  WHERE d.CompanyID = companyid AND d.BillNo = billno;
END //

-- 批量审核的订单日志（#SalOrderMaster）
CREATE PROCEDURE spBC_WriteOrderLogBatch(IN auditBitMode VARCHAR(100), IN UserID VARCHAR(400))
BEGIN
  INSERT INTO BC_Log_Order (CompanyID, UserID, BillNo, Msg, BillType, AddDTM)
  SELECT t.CompanyID, UserID, t.BillNo, t.AuditResult, 0, NOW() FROM tmp_SalOrderMaster t;
END //

-- 审核日志入库（#BC_Log_AuditSal），没审核通过的订单记下原因。
CREATE PROCEDURE spBC_UpdateNotAuditReason()
BEGIN
  INSERT INTO BC_Log_AuditSal SELECT * FROM tmp_BC_Log_AuditSal;
  UPDATE BC_Sal_OrderMaster o JOIN tmp_BC_Log_AuditSal l ON l.CompanyID = o.CompanyID AND l.BillNo = o.BillNo
  SET o.AuditResult = l.AuditResult, o.Warning = l.Warning
  WHERE l.ErrorType <> 3;
END //

-- 可同步库存的店铺（没有方案的）与启用的方案；上次同步的时间加间隔（公司参数 0785 或方案的 Interval）未到的不列出。
CREATE PROCEDURE spBC_Inv_UpdateRowShopGet()
BEGIN
  SELECT s.ShopName, s.CompanyID, NULL AS billno, s.ShopID, NULL AS MatFilter, s.SellCode, '0' AS InvMode, s.OnlineType,
    '0' AS InvTimeAction, NULL AS InvBegin, NULL AS InvEnd, 0 AS `Interval`, FALSE AS IsInvQtyGroupByStock
  FROM Bas_Shop s
  LEFT JOIN BC_Inv_UpdateTime u ON u.CompanyID = s.CompanyID AND u.ShopID = s.ShopID AND u.BillNo = ''
  WHERE s.AllowUsed = 1 AND s.CheckState = 1
    AND NOT EXISTS (SELECT 1 FROM BC_Inv_SyncPlan p WHERE p.CompanyID = s.CompanyID AND p.ShopID = s.ShopID)
    AND (u.LastUpdateTime IS NULL OR u.LastUpdateTime <= NOW() - INTERVAL IFNULL((SELECT d.SysParaValue FROM Sys_ParameterDetail d
         WHERE d.CompanyID = s.CompanyID AND d.SysParaID = '0785' LIMIT 1), 10) MINUTE)
  UNION ALL
  SELECT s.ShopName, p.CompanyID, p.BillNo, p.ShopID, p.MatFilter, s.SellCode, p.InvMode, s.OnlineType,
    p.InvTimeAction, p.InvBegin, p.InvEnd, p.`Interval`, p.IsInvQtyGroupByStock
  FROM BC_Inv_SyncPlan p JOIN Bas_Shop s ON s.CompanyID = p.CompanyID AND s.ShopID = p.ShopID
  LEFT JOIN BC_Inv_UpdateTime u ON u.CompanyID = p.CompanyID AND u.ShopID = p.ShopID AND u.BillNo = p.BillNo
  WHERE p.AllowUsed = 1 AND (u.LastUpdateTime IS NULL OR u.LastUpdateTime <= NOW() - INTERVAL p.`Interval` MINUTE);
END //

-- 方案的仓库，没有方案时是店铺的仓库
CREATE PROCEDURE spBC_Inv_UpdateRowGetStocks(IN CompanyID VARCHAR(10), IN ShopID VARCHAR(20), IN billno VARCHAR(40))
BEGIN
  DECLARE lastTime DATETIME;
  SELECT u.LastUpdateTime INTO lastTime FROM BC_Inv_UpdateTime u WHERE u.CompanyID = CompanyID AND u.ShopID = ShopID AND u.BillNo = IFNULL(billno, '');
  IF IFNULL(billno, '') = '' THEN
    SELECT s.StockID, lastTime AS LastUpdateTime, 0 AS InvType FROM Bas_Shop s
    WHERE s.CompanyID = CompanyID AND s.ShopID = ShopID AND IFNULL(s.StockID, '') <> '';
  ELSE
    SELECT k.StockID, lastTime AS LastUpdateTime, 0 AS InvType FROM BC_Inv_SyncPlanStock k WHERE k.CompanyID = CompanyID AND k.BillNo = billno;
  END IF;
END //

CREATE PROCEDURE spBC_WriteUpdateTimeToDb(IN companyid VARCHAR(10), IN shopid VARCHAR(20), IN billno VARCHAR(40))
BEGIN
  INSERT INTO BC_Inv_UpdateTime (CompanyID, ShopID, BillNo, LastUpdateTime) VALUES (companyid, shopid, IFNULL(billno, ''), NOW())
  ON DUPLICATE KEY UPDATE LastUpdateTime = NOW();
END //

-- 方案须存在、启用并有仓库
CREATE PROCEDURE spBC_CheckProjectCandInv(IN CompanyID VARCHAR(10), IN billno VARCHAR(40))
BEGIN
  IF NOT EXISTS (SELECT 1 FROM BC_Inv_SyncPlan p WHERE p.CompanyID = CompanyID AND p.BillNo = billno AND p.AllowUsed = 1) THEN
    SELECT '1' AS errorcode, CONCAT('方案', billno, '不存在或未启用！') AS errormsg;
  ELSEIF NOT EXISTS (SELECT 1 FROM BC_Inv_SyncPlanStock k WHERE k.CompanyID = CompanyID AND k.BillNo = billno) THEN
    SELECT '2' AS errorcode, CONCAT('方案', billno, '没有仓库！') AS errormsg;
  ELSE
    SELECT '0' AS errorcode, '' AS errormsg;
  END IF;
END //

-- 可下载订单的店铺
CREATE PROCEDURE spBC_OrderDataCenterUpdateRowGetShops()
BEGIN
  SELECT s.ShopName, s.CompanyID, s.SellCode, s.ShopID, s.OnlineType
  FROM Bas_Shop s JOIN BC_Bas_Session sn ON sn.CompanyID = s.CompanyID AND sn.ShopID = s.ShopID
  WHERE s.AllowUsed = 1 AND s.CheckState = 1;
END //

-- 店铺某状态最近一次分页下载的进度
CREATE PROCEDURE spBC_GetSalDowndInfo(IN CompanyID VARCHAR(10), IN ShopID VARCHAR(20), IN OnlineType VARCHAR(5), IN status VARCHAR(40))
BEGIN
  SELECT l.MaxPageIndex, l.MinPageIndex, l.SpanSeconds, l.TotalCount, l.PageSize, l.StartDTM, l.EndDTM FROM BC_Log_SalDownd l
  WHERE l.CompanyID = CompanyID AND l.ShopID = ShopID AND l.OnlineType = OnlineType AND l.Status = IFNULL(status, '')
  ORDER BY l.ID DESC LIMIT 1;
END //

-- 自动调配库存的公司（作业设置 AutoReSetStock），以及各公司参与的店铺与库存
CREATE PROCEDURE spBC_Inv_AutoResetUpdateRowShopGet()
BEGIN
  SELECT j.CompanyID AS companyid FROM BC_Bas_JobSetting j WHERE j.JobName = 'AutoReSetStock' AND j.IsRun = 1 AND j.CompanyID <> '';
  SELECT r.CompanyID AS companyid, r.ShopID, s.SellCode, r.Ratio FROM BC_Inv_AutoResetShop r
  JOIN Bas_Shop s ON s.CompanyID = r.CompanyID AND s.ShopID = r.ShopID;
  SELECT k.CompanyID AS companyid, m.MaterialCode, k.SizeID, SUM(k.Qty) AS Qty FROM SD_Inv_Stock k
  JOIN SD_Mat_Material m ON m.MaterialID = k.MaterialID GROUP BY k.CompanyID, m.MaterialCode, k.SizeID;
END //

-- 可下载退款的店铺
CREATE PROCEDURE spBC_RefundGetShops()
BEGIN
  SELECT s.ShopName, s.CompanyID, s.SellCode, s.ShopID, s.OnlineType, sn.AppSecret
  FROM Bas_Shop s JOIN BC_Bas_Session sn ON sn.CompanyID = s.CompanyID AND sn.ShopID = s.ShopID
  WHERE s.AllowUsed = 1 AND s.CheckState = 1;
END //

DELIMITER ;
