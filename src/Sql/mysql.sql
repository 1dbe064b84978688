-- MySQL (MariaDB) tables of DataPoolingService: only the columns that the code reads or writes.

CREATE TABLE utility_sub_meter (
    id INT NOT NULL PRIMARY KEY,
    utility_type VARCHAR(50),
    uom_id INT,
    allocation_type VARCHAR(50),
    site_id INT,
    unit_id INT,
    meter_number VARCHAR(50),
    location VARCHAR(100),
    added_by VARCHAR(50),
    date_time_added DATETIME,
    install_capacity DECIMAL(18,2),
    scada_tag VARCHAR(100),
    description VARCHAR(255),
    is_active TINYINT,
    reading_method VARCHAR(50)
);

CREATE TABLE utility_sub_meter_reading (
    meter_id INT,
    meter_number VARCHAR(50),
    site_id INT,
    uom_id INT,
    reading DOUBLE,
    reading_diff DOUBLE,
    -- GetAndInsertData writes the value under reading; InsertReadingDiff reads it under units.
    units DOUBLE AS (reading),
    reading_timestamp DATETIME
);

CREATE TABLE machine_production (
    machine_id INT,
    hrs DOUBLE,
    count INT,
    efficiency DOUBLE,
    reading_timestamp DATETIME
);
