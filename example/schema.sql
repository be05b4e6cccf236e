-- The example's table and procedures, for MariaDB behind the SQL Server stand-in.
-- OUT RETURN_VALUE stands for T-SQL's RETURN.
CREATE TABLE IF NOT EXISTS Orders (
  OrderId INT AUTO_INCREMENT PRIMARY KEY,
  Customer VARCHAR(100) NOT NULL,
  Amount DECIMAL(19,4) NOT NULL
);

DELIMITER //

CREATE OR REPLACE PROCEDURE AddOrder(IN Customer VARCHAR(100), IN Amount DECIMAL(19,4), OUT OrderId INT, OUT RETURN_VALUE INT)
BEGIN
  IF Amount > 0 THEN
    INSERT INTO Orders (Customer, Amount) VALUES (Customer, Amount);
    SET OrderId = LAST_INSERT_ID();
    SET RETURN_VALUE = 1;
  ELSE
    SET RETURN_VALUE = 0;
  END IF;
END //

CREATE OR REPLACE PROCEDURE GetOrders(IN Customer VARCHAR(100), OUT RETURN_VALUE INT)
BEGIN
  SELECT Orders.OrderId, Orders.Customer, Orders.Amount FROM Orders WHERE Orders.Customer = Customer ORDER BY Orders.OrderId;
  SET RETURN_VALUE = 1;
END //

DELIMITER ;
