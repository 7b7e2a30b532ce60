-- Example schema for PostgreSQL: the tables and procedures that spdef.xml names.
-- Loaded by stubs/start.sh; running it again is harmless.
CREATE TABLE IF NOT EXISTS address (
  address_id serial PRIMARY KEY,
  street varchar(100) NOT NULL,
  city varchar(50)
);
CREATE TABLE IF NOT EXISTS customer (
  customer_id serial PRIMARY KEY,
  customer_name varchar(100) NOT NULL,
  email varchar(100),
  since timestamp,
  address_id int REFERENCES address
);
CREATE TABLE IF NOT EXISTS booking (
  booking_id serial PRIMARY KEY,
  customer_id int NOT NULL REFERENCES customer,
  property varchar(100) NOT NULL,
  start_date timestamp,
  nights int NOT NULL,
  price numeric(19,4),
  note varchar(200)
);
CREATE TABLE IF NOT EXISTS guest (
  guest_id serial PRIMARY KEY,
  booking_id int NOT NULL REFERENCES booking,
  guest_name varchar(100) NOT NULL,
  age int
);
CREATE TABLE IF NOT EXISTS customer_log (
  customer_id int NOT NULL REFERENCES customer,
  channel varchar(20) NOT NULL
);

CREATE OR REPLACE PROCEDURE save_address(INOUT address_id int, street varchar, city varchar)
LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO address (street, city) VALUES (street, city) RETURNING address.address_id INTO address_id;
END $$;

CREATE OR REPLACE PROCEDURE save_customer(INOUT customer_id int, customer_name varchar, email varchar,
  since timestamp, address_id int)
LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO customer (customer_name, email, since, address_id)
  VALUES (customer_name, email, since, address_id) RETURNING customer.customer_id INTO customer_id;
END $$;

-- Refuses a booking of no nights, so a failing document can be shown.
CREATE OR REPLACE PROCEDURE save_booking(INOUT booking_id int, customer_id int, property varchar,
  start_date timestamp, nights int, price numeric, note varchar)
LANGUAGE plpgsql AS $$
BEGIN
  IF nights < 1 THEN
    RAISE EXCEPTION 'A booking of % nights for % is refused.', nights, property;
  END IF;
  INSERT INTO booking (customer_id, property, start_date, nights, price, note)
  VALUES (customer_id, property, start_date, nights, price, note) RETURNING booking.booking_id INTO booking_id;
END $$;

CREATE OR REPLACE PROCEDURE save_guest(INOUT guest_id int, booking_id int, guest_name varchar, age int)
LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO guest (booking_id, guest_name, age) VALUES (booking_id, guest_name, age)
  RETURNING guest.guest_id INTO guest_id;
END $$;

CREATE OR REPLACE PROCEDURE save_customer_log(customer_id int, channel varchar)
LANGUAGE plpgsql AS $$
BEGIN
  INSERT INTO customer_log (customer_id, channel) VALUES (customer_id, channel);
END $$;
