-- The FCC and SYTATO databases on MariaDB: tables and the stored procedures that the service runs
-- through DataAccessBase (SqlServer, RequestProcessor, SQLDupChecker, IslDatabaseAccess,
-- OpiAdapter/OpiDatabase and the logger's database sink on "FCC"; MicrosDataAccess on "SYTATO").
-- Load it with: mariadb < fcc.sql   (it can be loaded again: tables are kept, procedures replaced)
--
-- Procedure parameters carry the callers' names, so column names inside the procedures are always
-- written with their table's alias (an unqualified name would mean the parameter).
-- DataAccessBase sends NULL for each parameter a caller leaves out; the optional ones of Update keep
-- the stored value when NULL.

CREATE DATABASE IF NOT EXISTS FCC;
CREATE DATABASE IF NOT EXISTS SYTATO;

USE FCC;

-- A payment transaction: the first request creates it, follow-up requests refer to it.
CREATE TABLE IF NOT EXISTS Transactions (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    folioNumber VARCHAR(64),
    merchantReferenceCode VARCHAR(128),
    storeId VARCHAR(64),
    terminalId VARCHAR(64),
    clientEnvironment VARCHAR(128),
    requestId VARCHAR(64),                  -- request id the POS was given for the first request
    approvalCode VARCHAR(32),
    userData VARCHAR(1024),
    useDcc BOOL NOT NULL DEFAULT 0,
    allowIncrAuth BOOL NOT NULL DEFAULT 0,
    offlineTrans BOOL NOT NULL DEFAULT 0,
    tor BOOL NOT NULL DEFAULT 0,            -- marked for reversal by a cancel request
    chipData TEXT,
    originalChipData TEXT,
    sigData MEDIUMTEXT,
    emvTagData TEXT,
    token VARCHAR(64),
    expiryDate VARCHAR(16),
    maskedCardNumber VARCHAR(32),
    cardType VARCHAR(32),
    cardData TEXT,
    dateUtc DATETIME NOT NULL DEFAULT (UTC_TIMESTAMP()),
    INDEX (merchantReferenceCode)
);

-- One row per request on a transaction; id is the FCC (WPP) request id.
CREATE TABLE IF NOT EXISTS Requests (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    transactionId BIGINT,
    requestId VARCHAR(64),                  -- request id the POS was given: the gateway's or the FCC one
    merchantReferenceCode VARCHAR(128),
    isInitialRequest BOOL NOT NULL DEFAULT 0,
    approvalCode VARCHAR(32),
    approvedAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
    errorCode INT NOT NULL DEFAULT 0,
    tipAmount DECIMAL(18,2),
    transRequest MEDIUMTEXT,
    posResponse MEDIUMTEXT,
    dateUtc DATETIME NOT NULL DEFAULT (UTC_TIMESTAMP()),
    INDEX (transactionId),
    INDEX (requestId)
);

-- Store-and-forward: approved offline, waiting to be replayed to the gateway.
CREATE TABLE IF NOT EXISTS Offline (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    requestId VARCHAR(64),                  -- the FCC request id given to the POS
    transactionId BIGINT,
    requestType BIGINT,
    transRequest MEDIUMTEXT,
    cardData TEXT,
    errorCode INT,
    posResponse MEDIUMTEXT,
    processed BOOL NOT NULL DEFAULT 0,
    freewayRequestId VARCHAR(64),
    approvalCode VARCHAR(32),
    approvedAmount DECIMAL(18,2),
    dateUtc DATETIME NOT NULL DEFAULT (UTC_TIMESTAMP()),
    INDEX (requestId)
);

-- Offline rows the gateway declined; they keep their Offline id and date.
CREATE TABLE IF NOT EXISTS Declines LIKE Offline;

CREATE TABLE IF NOT EXISTS Log (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    startDate DATETIME(3),
    finishDate DATETIME(3),
    entryType VARCHAR(32),
    transactionNumber BIGINT,
    merchantReferenceCode VARCHAR(128),
    processorTime BIGINT,
    requestId VARCHAR(64),
    fccRequest MEDIUMTEXT,
    fccResponse MEDIUMTEXT,
    processorRequest MEDIUMTEXT,
    processorResponse MEDIUMTEXT,
    errorMessage TEXT,
    responseCode VARCHAR(32),
    requestType VARCHAR(64),
    INDEX (startDate)
);

-- Results of check requests already answered, for the duplicate check.
CREATE TABLE IF NOT EXISTS TransactionResultTracking (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    storeID VARCHAR(64),
    rvc INT,
    trantime INT,
    trandate INT,
    hash INT,
    result MEDIUMTEXT,
    dateUtc DATETIME NOT NULL DEFAULT (UTC_TIMESTAMP()),
    INDEX (storeID, trandate, trantime)
);

CREATE TABLE IF NOT EXISTS Opi (
    Id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    OriginalId INT,
    SequenceNo INT,
    folioNumber VARCHAR(64),
    dateUtc DATETIME NOT NULL,
    freewayRequestId VARCHAR(64),
    allowIncrAuth BOOL NOT NULL DEFAULT 0,
    amount DECIMAL(18,2) NOT NULL DEFAULT 0,
    authorizedAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
    capturedAmount DECIMAL(18,2) NOT NULL DEFAULT 0,
    opiTransType VARCHAR(32),
    opiCheckInDate VARCHAR(32),
    token VARCHAR(64),
    posResponse MEDIUMTEXT
);

DELIMITER $$

-- Transactions and requests -------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE Transaction_Add(IN folioNumber VARCHAR(64), IN merchantReferenceCode VARCHAR(128),
    IN storeId VARCHAR(64), IN terminalId VARCHAR(64), IN clientEnvironment VARCHAR(128), IN useDcc BOOL,
    IN approvalCode VARCHAR(32), IN userData VARCHAR(1024), IN originalChipData TEXT, IN isInitialRequest INT,
    OUT transactionId BIGINT, OUT requestId BIGINT)
BEGIN
    INSERT INTO Transactions (folioNumber, merchantReferenceCode, storeId, terminalId, clientEnvironment, useDcc,
        approvalCode, userData, originalChipData)
    VALUES (folioNumber, merchantReferenceCode, storeId, terminalId, clientEnvironment, IFNULL(useDcc, 0),
        approvalCode, userData, originalChipData);
    SET transactionId = LAST_INSERT_ID();
    INSERT INTO Requests (transactionId, merchantReferenceCode, isInitialRequest)
    VALUES (transactionId, merchantReferenceCode, IFNULL(isInitialRequest, 0));
    SET requestId = LAST_INSERT_ID();
END$$

CREATE OR REPLACE PROCEDURE Transaction_GetById(IN id BIGINT)
BEGIN
    SELECT t.* FROM Transactions t WHERE t.id = id;
END$$

CREATE OR REPLACE PROCEDURE GetByTransactionId(IN id BIGINT)
BEGIN
    CALL Transaction_GetById(id);
END$$

-- Adds a request to the transaction holding the request @requestId and returns that transaction.
-- The new request id comes back even when none matches: the request then has no transaction yet,
-- and Update gives it one.
CREATE OR REPLACE PROCEDURE AddRequestAndGetByRequestId(IN requestId VARCHAR(64),
    IN merchantReferenceCode VARCHAR(128), OUT newRequestId BIGINT)
BEGIN
    DECLARE v_transactionId BIGINT;
    SET v_transactionId = (SELECT r.transactionId FROM Requests r WHERE r.requestId = requestId
        ORDER BY r.id DESC LIMIT 1);
    INSERT INTO Requests (transactionId, merchantReferenceCode) VALUES (v_transactionId, merchantReferenceCode);
    SET newRequestId = LAST_INSERT_ID();
    CALL Transaction_GetById(v_transactionId);
END$$

CREATE OR REPLACE PROCEDURE AddRequestAndGetByTransactionId(IN transactionId BIGINT,
    IN merchantReferenceCode VARCHAR(128), OUT requestId BIGINT)
BEGIN
    INSERT INTO Requests (transactionId, merchantReferenceCode) VALUES (transactionId, merchantReferenceCode);
    SET requestId = LAST_INSERT_ID();
    CALL Transaction_GetById(transactionId);
END$$

-- Records a request's outcome on the transaction @id and on its newest request. The parameters
-- after @requestId are optional: NULL keeps what is stored. Returns the transaction's tor flag.
CREATE OR REPLACE PROCEDURE `Update`(IN id BIGINT, IN initialUpdate INT, IN merchantReferenceCode VARCHAR(128),
    IN approvalCode VARCHAR(32), IN approvedAmount DECIMAL(18,2), IN errorCode INT, IN tipAmount DECIMAL(18,2),
    OUT tor BOOL, IN requestId VARCHAR(64), IN offlineTrans BOOL, IN transRequest MEDIUMTEXT,
    IN chipData TEXT, IN originalChipData TEXT, IN sigData MEDIUMTEXT, IN useDcc BOOL, IN allowIncrAuth BOOL,
    IN emvTagData TEXT, IN token VARCHAR(64), IN expiryDate VARCHAR(16), IN maskedCardNumber VARCHAR(32),
    IN cardType VARCHAR(32), IN cardData TEXT)
BEGIN
    DECLARE v_requestRow BIGINT;
    -- the newest request of the transaction, or one added for it before it was known
    SET v_requestRow = (SELECT MAX(r.id) FROM Requests r WHERE r.transactionId = id OR r.transactionId IS NULL);
    UPDATE Requests r SET r.transactionId = id, r.requestId = requestId,
        r.merchantReferenceCode = merchantReferenceCode, r.approvalCode = approvalCode,
        r.approvedAmount = IFNULL(approvedAmount, 0), r.errorCode = IFNULL(errorCode, 0), r.tipAmount = tipAmount,
        r.transRequest = IFNULL(transRequest, r.transRequest)
    WHERE r.id = v_requestRow;
    UPDATE Transactions t SET
        t.requestId = IF(initialUpdate = 1, requestId, t.requestId),
        t.approvalCode = IF(initialUpdate = 1, approvalCode, t.approvalCode),
        t.offlineTrans = IFNULL(offlineTrans, t.offlineTrans),
        t.chipData = IFNULL(chipData, t.chipData),
        t.originalChipData = IFNULL(originalChipData, t.originalChipData),
        t.sigData = IFNULL(sigData, t.sigData),
        t.useDcc = IFNULL(useDcc, t.useDcc),
        t.allowIncrAuth = IFNULL(allowIncrAuth, t.allowIncrAuth),
        t.emvTagData = IFNULL(emvTagData, t.emvTagData),
        t.token = IFNULL(token, t.token),
        t.expiryDate = IFNULL(expiryDate, t.expiryDate),
        t.maskedCardNumber = IFNULL(maskedCardNumber, t.maskedCardNumber),
        t.cardType = IFNULL(cardType, t.cardType),
        t.cardData = IFNULL(cardData, t.cardData)
    WHERE t.id = id;
    SET tor = (SELECT t.tor FROM Transactions t WHERE t.id = id);
    SELECT tor;
END$$

CREATE OR REPLACE PROCEDURE Followup(IN sigData MEDIUMTEXT, IN chipData TEXT, IN requestId VARCHAR(64))
BEGIN
    UPDATE Transactions t SET t.sigData = IFNULL(sigData, t.sigData), t.chipData = IFNULL(chipData, t.chipData)
    WHERE t.id = (SELECT r.transactionId FROM Requests r WHERE r.requestId = requestId ORDER BY r.id DESC LIMIT 1);
END$$

-- Marks the newest transaction with this merchant reference code for reversal.
CREATE OR REPLACE PROCEDURE GetByMerchantReferenceCodeAndSetTorBit(IN merchantReferenceCode VARCHAR(128))
BEGIN
    DECLARE v_id BIGINT;
    SET v_id = (SELECT MAX(t.id) FROM Transactions t WHERE t.merchantReferenceCode = merchantReferenceCode);
    UPDATE Transactions t SET t.tor = 1 WHERE t.id = v_id;
    SELECT t.id, t.requestId FROM Transactions t WHERE t.id = v_id;
END$$

-- User data is a LIKE pattern.
CREATE OR REPLACE PROCEDURE GetMatchingUserData(IN userData VARCHAR(1024))
BEGIN
    SELECT t.userData, t.requestId FROM Transactions t WHERE t.userData LIKE userData ORDER BY t.id DESC;
END$$

-- Request information ---------------------------------------------------------------------------

-- Request @id (the FCC request id) with its transaction's details.
CREATE OR REPLACE PROCEDURE GetRequestInfoByWppRequestId(IN id BIGINT)
BEGIN
    SELECT r.id AS Id, r.requestId, r.transactionId, r.merchantReferenceCode, r.approvalCode, r.approvedAmount,
        r.errorCode, r.transRequest, r.posResponse, t.cardData, t.userData AS UserData, t.chipData, t.sigData
    FROM Requests r LEFT JOIN Transactions t ON t.id = r.transactionId
    WHERE r.id = id;
END$$

CREATE OR REPLACE PROCEDURE GetRequestInfoByAtlasRequestId(IN id BIGINT)
BEGIN
    CALL GetRequestInfoByWppRequestId(id);
END$$

CREATE OR REPLACE PROCEDURE GetRequestInfoByRequestId(IN requestId BIGINT)
BEGIN
    CALL GetRequestInfoByWppRequestId(requestId);
END$$

-- The newest request of the transaction.
CREATE OR REPLACE PROCEDURE GetRequestInfoByTransactionId(IN TransactionId BIGINT)
BEGIN
    CALL GetRequestInfoByWppRequestId((SELECT MAX(r.id) FROM Requests r WHERE r.transactionId = TransactionId));
END$$

-- The request the POS knows by @requestId.
CREATE OR REPLACE PROCEDURE GetTransactionInfoByRequestId(IN requestId VARCHAR(64))
BEGIN
    CALL GetRequestInfoByWppRequestId((SELECT MAX(r.id) FROM Requests r WHERE r.requestId = requestId));
END$$

-- The merchant reference code is a LIKE pattern; the newest match.
CREATE OR REPLACE PROCEDURE GetRequestInfoByMerchantReferenceCode(IN merchantReferenceCode VARCHAR(128))
BEGIN
    CALL GetRequestInfoByWppRequestId((SELECT MAX(r.id) FROM Requests r
        WHERE r.merchantReferenceCode LIKE merchantReferenceCode));
END$$

-- Store and forward -------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE Offline_Add(IN cardData TEXT, IN requestType BIGINT, IN transRequest MEDIUMTEXT,
    IN errorCode INT, IN requestId VARCHAR(64), IN transactionId BIGINT, IN posResponse MEDIUMTEXT, OUT id BIGINT)
BEGIN
    INSERT INTO Offline (cardData, requestType, transRequest, errorCode, requestId, transactionId, posResponse)
    VALUES (cardData, requestType, transRequest, errorCode, requestId, transactionId, posResponse);
    SET id = LAST_INSERT_ID();
END$$

-- The offline row still waiting for replay for this request, if any.
CREATE OR REPLACE PROCEDURE GetOfflineTransactionByID(IN requestID VARCHAR(64))
BEGIN
    SELECT o.id, o.requestId, o.transactionId FROM Offline o WHERE o.requestId = requestID AND o.processed = 0;
END$$

CREATE OR REPLACE PROCEDURE Offline_Process()
BEGIN
    SELECT o.id, o.requestId, o.dateUtc, o.transactionId, o.transRequest, o.cardData, o.requestType
    FROM Offline o WHERE o.processed = 0 ORDER BY o.id;
END$$

-- Marks the offline row replayed and gives its request the gateway's answer.
CREATE OR REPLACE PROCEDURE Offline_Update(IN offlineId BIGINT, IN wppRequestId BIGINT,
    IN freewayRequestId VARCHAR(64), IN transactionId BIGINT, IN errorCode INT, IN approvalCode VARCHAR(32),
    IN approvedAmount DECIMAL(18,2), IN posResponse MEDIUMTEXT)
BEGIN
    UPDATE Offline o SET o.processed = 1, o.freewayRequestId = freewayRequestId, o.transactionId = transactionId,
        o.errorCode = errorCode, o.approvalCode = approvalCode, o.approvedAmount = approvedAmount,
        o.posResponse = posResponse
    WHERE o.id = offlineId;
    UPDATE Requests r SET r.requestId = freewayRequestId, r.errorCode = IFNULL(errorCode, 0),
        r.approvalCode = approvalCode, r.approvedAmount = IFNULL(approvedAmount, 0), r.posResponse = posResponse
    WHERE r.id = wppRequestId;
END$$

CREATE OR REPLACE PROCEDURE Offline_MoveToDecline(IN id BIGINT, IN posResponse MEDIUMTEXT)
BEGIN
    INSERT INTO Declines (id, requestId, transactionId, requestType, transRequest, cardData, errorCode, posResponse, dateUtc)
    SELECT o.id, o.requestId, o.transactionId, o.requestType, o.transRequest, o.cardData, o.errorCode, posResponse,
        o.dateUtc
    FROM Offline o WHERE o.id = id;
    DELETE o FROM Offline o WHERE o.id = id;
END$$

CREATE OR REPLACE PROCEDURE Decline_Process()
BEGIN
    SELECT d.id, d.requestId, d.dateUtc, d.transactionId, d.transRequest, d.cardData, d.requestType
    FROM Declines d ORDER BY d.id;
END$$

CREATE OR REPLACE PROCEDURE Decline_prune(IN id BIGINT)
BEGIN
    DELETE d FROM Declines d WHERE d.id = id;
END$$

-- Duplicate check ---------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE Get_TransactionResultTracking(IN storeID VARCHAR(64), IN rvc INT, IN trantime INT,
    IN trandate INT, IN hash INT)
BEGIN
    SELECT x.result FROM TransactionResultTracking x
    WHERE x.storeID = storeID AND x.rvc = rvc AND x.trantime = trantime AND x.trandate = trandate AND x.hash = hash
    ORDER BY x.id DESC LIMIT 1;
END$$

CREATE OR REPLACE PROCEDURE Add_TransactionResultTracking(IN storeID VARCHAR(64), IN rvc INT, IN trantime INT,
    IN trandate INT, IN hash INT, IN result MEDIUMTEXT)
BEGIN
    INSERT INTO TransactionResultTracking (storeID, rvc, trantime, trandate, hash, result)
    VALUES (storeID, rvc, trantime, trandate, hash, result);
END$$

-- Log -------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE Log_Add(IN startDate DATETIME(3), IN entryType VARCHAR(32), IN transactionNumber BIGINT,
    IN merchantReferenceCode VARCHAR(128), IN processorTime BIGINT, IN requestId VARCHAR(64),
    IN finishDate DATETIME(3), IN fccRequest MEDIUMTEXT, IN fccResponse MEDIUMTEXT, IN processorRequest MEDIUMTEXT,
    IN processorResponse MEDIUMTEXT, IN errorMessage TEXT, IN responseCode VARCHAR(32), IN requestType VARCHAR(64))
BEGIN
    INSERT INTO Log (startDate, entryType, transactionNumber, merchantReferenceCode, processorTime, requestId,
        finishDate, fccRequest, fccResponse, processorRequest, processorResponse, errorMessage, responseCode, requestType)
    VALUES (startDate, entryType, transactionNumber, merchantReferenceCode, processorTime, requestId,
        finishDate, fccRequest, fccResponse, processorRequest, processorResponse, errorMessage, responseCode, requestType);
END$$

CREATE OR REPLACE PROCEDURE Log_DeleteBeforeDate(IN deleteDate DATETIME)
BEGIN
    DELETE l FROM Log l WHERE l.startDate < deleteDate;
END$$

-- Maintenance -----------------------------------------------------------------------------------------

-- Removes what is older than @pruneDate; offline rows only once replayed.
CREATE OR REPLACE PROCEDURE PruneOldEntries(IN pruneDate DATETIME)
BEGIN
    DELETE r FROM Requests r WHERE r.dateUtc < pruneDate;
    DELETE t FROM Transactions t WHERE t.dateUtc < pruneDate;
    DELETE o FROM Offline o WHERE o.processed = 1 AND o.dateUtc < pruneDate;
    DELETE x FROM TransactionResultTracking x WHERE x.dateUtc < pruneDate;
    DELETE p FROM Opi p WHERE p.dateUtc < pruneDate;
END$$

CREATE OR REPLACE PROCEDURE TruncateDatabase()
BEGIN
    TRUNCATE TABLE Transactions;
    TRUNCATE TABLE Requests;
    TRUNCATE TABLE Offline;
    TRUNCATE TABLE Declines;
    TRUNCATE TABLE Log;
    TRUNCATE TABLE TransactionResultTracking;
    TRUNCATE TABLE Opi;
END$$

-- OPI -------------------------------------------------------------------------------------------------

CREATE OR REPLACE PROCEDURE Opi_Add(IN OriginalId INT, IN SequenceNo INT, IN folioNumber VARCHAR(64),
    IN dateUtc DATETIME, IN freewayRequestId VARCHAR(64), IN allowIncrAuth BOOL, IN amount DECIMAL(18,2),
    IN authorizedAmount DECIMAL(18,2), IN capturedAmount DECIMAL(18,2), IN opiTransType VARCHAR(32),
    IN opiCheckInDate VARCHAR(32), IN token VARCHAR(64), IN posResponse MEDIUMTEXT, OUT id BIGINT)
BEGIN
    INSERT INTO Opi (OriginalId, SequenceNo, folioNumber, dateUtc, freewayRequestId, allowIncrAuth, amount,
        authorizedAmount, capturedAmount, opiTransType, opiCheckInDate, token, posResponse)
    VALUES (OriginalId, SequenceNo, folioNumber, dateUtc, freewayRequestId, allowIncrAuth, amount,
        authorizedAmount, capturedAmount, opiTransType, opiCheckInDate, token, posResponse);
    SET id = LAST_INSERT_ID();
END$$

-- The RRN the POS holds is the original row's Id; its follow-ups carry it as OriginalId.
CREATE OR REPLACE PROCEDURE Opi_GetLastByOriginalId(IN OriginalId INT)
BEGIN
    SELECT o.* FROM Opi o WHERE o.Id = OriginalId OR o.OriginalId = OriginalId ORDER BY o.Id DESC LIMIT 1;
END$$

CREATE OR REPLACE PROCEDURE Opi_GetLastBySequenceNo(IN SequenceNo INT)
BEGIN
    SELECT o.* FROM Opi o WHERE o.SequenceNo = SequenceNo ORDER BY o.Id DESC LIMIT 1;
END$$

CREATE OR REPLACE PROCEDURE Opi_GetLastByFolio(IN folioNumber VARCHAR(64))
BEGIN
    SELECT o.* FROM Opi o WHERE o.folioNumber = folioNumber ORDER BY o.Id DESC LIMIT 1;
END$$

CREATE OR REPLACE PROCEDURE Opi_GetLastByValues(IN folioNumber VARCHAR(64), IN token VARCHAR(64))
BEGIN
    SELECT o.* FROM Opi o WHERE o.folioNumber = folioNumber AND o.token = token ORDER BY o.Id DESC LIMIT 1;
END$$

-- A capture is a SaleCompletion.
CREATE OR REPLACE PROCEDURE Opi_GetLastNonCaptureByOriginalId(IN OriginalId INT)
BEGIN
    SELECT o.* FROM Opi o WHERE (o.Id = OriginalId OR o.OriginalId = OriginalId) AND o.opiTransType <> 'SaleCompletion'
    ORDER BY o.Id DESC LIMIT 1;
END$$

CREATE OR REPLACE PROCEDURE Opi_GetLastNonCaptureByValues(IN folioNumber VARCHAR(64), IN token VARCHAR(64))
BEGIN
    SELECT o.* FROM Opi o WHERE o.folioNumber = folioNumber AND o.token = token
        AND o.opiTransType <> 'SaleCompletion'
    ORDER BY o.Id DESC LIMIT 1;
END$$

DELIMITER ;

-- SYTATO: Micros check authorizations and their batch state -------------------------------------------

USE SYTATO;

CREATE TABLE IF NOT EXISTS MicrosTransaction (
    id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    storeId VARCHAR(64),
    rvc VARCHAR(32),
    authcode VARCHAR(32),
    authamount VARCHAR(32),
    checknum VARCHAR(32),
    jsToken VARCHAR(64),
    expDate VARCHAR(16),
    Last4 VARCHAR(4),
    requestID VARCHAR(64),
    floorlimit VARCHAR(32),
    BatchedStatus TINYINT UNSIGNED NOT NULL DEFAULT 1,   -- BatchedStatus.NewAuthorization
    dateUtc DATETIME NOT NULL DEFAULT (UTC_TIMESTAMP()),
    INDEX (storeId, checknum),
    INDEX (requestID)
);

DELIMITER $$

CREATE OR REPLACE PROCEDURE Add_MicrosTransaction(IN storeID VARCHAR(64), IN rvc VARCHAR(32), IN authcode VARCHAR(32),
    IN authamount VARCHAR(32), IN checknum VARCHAR(32), IN jsToken VARCHAR(64), IN expDate VARCHAR(16),
    IN Last4 VARCHAR(4), IN requestID VARCHAR(64), IN floorLimit VARCHAR(32))
BEGIN
    INSERT INTO MicrosTransaction (storeId, rvc, authcode, authamount, checknum, jsToken, expDate, Last4, requestID,
        floorlimit)
    VALUES (storeID, rvc, authcode, authamount, checknum, jsToken, expDate, Last4, requestID, floorLimit);
END$$

CREATE OR REPLACE PROCEDURE Get_MicrosTransaction(IN storeID VARCHAR(64), IN checknum VARCHAR(32),
    IN Last4 VARCHAR(4), IN authamount VARCHAR(32), IN authcode VARCHAR(32), IN Token VARCHAR(64))
BEGIN
    SELECT m.* FROM MicrosTransaction m
    WHERE m.storeId = storeID AND m.checknum = checknum AND m.Last4 = Last4 AND m.authamount = authamount
        AND m.authcode = authcode AND m.jsToken = Token
    ORDER BY m.id;
END$$

CREATE OR REPLACE PROCEDURE Get_MicrosTransactionJSTokenStoreIDCheck(IN storeID VARCHAR(64), IN checknum VARCHAR(32),
    IN jsToken VARCHAR(64))
BEGIN
    SELECT m.* FROM MicrosTransaction m
    WHERE m.storeId = storeID AND m.checknum = checknum AND m.jsToken = jsToken
    ORDER BY m.id;
END$$

CREATE OR REPLACE PROCEDURE Get_MicrosTransactionByRequestID(IN requestID VARCHAR(64))
BEGIN
    SELECT m.* FROM MicrosTransaction m WHERE m.requestID = requestID ORDER BY m.id;
END$$

CREATE OR REPLACE PROCEDURE Batched_MicrosTransaction(IN requestID VARCHAR(64), IN batched INT)
BEGIN
    UPDATE MicrosTransaction m SET m.BatchedStatus = batched WHERE m.requestID = requestID;
END$$

DELIMITER ;
