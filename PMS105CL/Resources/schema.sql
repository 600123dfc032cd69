-- The PMS105 agent database, created once on a new file by DataAccess.MigrateDB.
-- Every table keeps id, id_helper (set only while a row is being inserted) and the audit fields;
-- the dates are UTC.

CREATE TABLE IF NOT EXISTS sys_users (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    username TEXT,
    password TEXT,
    permission INTEGER DEFAULT 0,
    full_name TEXT,
    national_id TEXT,
    address TEXT,
    mobile TEXT,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);

-- A renewed licence request is inserted again under the same guid and replaces the old row.
CREATE TABLE IF NOT EXISTS pms_activation (
    guid TEXT PRIMARY KEY ON CONFLICT REPLACE,
    statement TEXT,
    license TEXT
);

-- Tickets and member cards, one row a card number.
CREATE TABLE IF NOT EXISTS pms_cards (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    card INTEGER NOT NULL,
    plate TEXT,
    ip TEXT,
    sequence INTEGER DEFAULT 0,
    machine INTEGER DEFAULT 0,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);
CREATE INDEX IF NOT EXISTS ix_pms_cards_card ON pms_cards (card);

-- 1 entered, 2 paid, 3 exited, 4 subscribed, 5 refunded (CARD_ACTIONS).
CREATE TABLE IF NOT EXISTS pms_actions (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    card INTEGER NOT NULL,
    action INTEGER NOT NULL,
    due_money REAL DEFAULT 0,
    fin REAL DEFAULT 0,
    fin_reason INTEGER DEFAULT 0,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);
CREATE INDEX IF NOT EXISTS ix_pms_actions_card ON pms_actions (card);

-- access: the controller ips of the gates the member may pass; empty means every gate.
CREATE TABLE IF NOT EXISTS pms_members (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    card INTEGER NOT NULL,
    first_name TEXT,
    last_name TEXT,
    national_id TEXT,
    address TEXT,
    tel TEXT,
    mobile TEXT,
    plate TEXT,
    access TEXT,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);
CREATE INDEX IF NOT EXISTS ix_pms_members_card ON pms_members (card);

-- start and end: seconds since the identifier reference time (local time).
CREATE TABLE IF NOT EXISTS pms_credits (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    card INTEGER NOT NULL,
    "start" INTEGER DEFAULT 0,
    "end" INTEGER DEFAULT 0,
    due_money REAL DEFAULT 0,
    paid REAL DEFAULT 0,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);
CREATE INDEX IF NOT EXISTS ix_pms_credits_card ON pms_credits (card);

CREATE TABLE IF NOT EXISTS pms_payments (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    credit_id INTEGER,
    card INTEGER NOT NULL,
    ammount REAL DEFAULT 0,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);

-- Ranges of member card numbers, both ends included.
CREATE TABLE IF NOT EXISTS pms_reserved_cards (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    id_helper INTEGER,
    card_from INTEGER NOT NULL,
    card_to INTEGER NOT NULL,
    creation_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    modification_date DATETIME DEFAULT CURRENT_TIMESTAMP,
    created_by TEXT,
    modified_by TEXT
);

-- The administrator of a new installation (README gives the name and password).
INSERT INTO sys_users (username, password, permission, full_name, created_by, modified_by)
VALUES ('admin', 'admin', -1, 'Administrator', 'agent', 'agent');
