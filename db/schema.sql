-- The gateway's tables and procedures that the Razorpay webhook uses (MariaDB).
CREATE TABLE PGRazorpayRequest (
  sOrderId VARCHAR(64) NOT NULL PRIMARY KEY,
  sTxnRefNo VARCHAR(64) NOT NULL,
  sRequestQuery TEXT NOT NULL
);

CREATE TABLE PGBankResponse (
  nId INT AUTO_INCREMENT PRIMARY KEY,
  sTxnRefNo VARCHAR(64) NOT NULL,
  sBankId VARCHAR(32) NOT NULL,
  sStatus VARCHAR(16) NOT NULL,
  sStatusDescription VARCHAR(512) NOT NULL,
  sResponseQuery TEXT NOT NULL,
  dCreated DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
  KEY (sTxnRefNo)
);

DELIMITER //
-- First the order's stored request, then the responses already recorded for it.
CREATE PROCEDURE stp_PGGetRazorpayRequest(IN p_OrderId VARCHAR(64))
BEGIN
  SELECT sTxnRefNo, sRequestQuery FROM PGRazorpayRequest WHERE sOrderId = p_OrderId;
  SELECT r.* FROM PGBankResponse r JOIN PGRazorpayRequest q ON r.sTxnRefNo = q.sTxnRefNo WHERE q.sOrderId = p_OrderId;
END //

CREATE PROCEDURE stp_PGSaveBankResponse(IN p_TxnRefNo VARCHAR(64), IN p_BankId VARCHAR(32), IN p_Status VARCHAR(16),
  IN p_StatusDescription VARCHAR(512), IN p_ResponseQuery TEXT)
BEGIN
  INSERT INTO PGBankResponse (sTxnRefNo, sBankId, sStatus, sStatusDescription, sResponseQuery)
  VALUES (p_TxnRefNo, p_BankId, p_Status, p_StatusDescription, p_ResponseQuery);
END //
DELIMITER ;
