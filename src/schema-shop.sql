-- The shop's tables, created whole by AppDatabase.Migrate on a database below version 2,
-- at the shape Migrate's steps 3 to 8 give an older one: the widened unit statuses, the
-- finance and brand logos, hidden brands, party email and the godowns with 'MAIN'. Migrate
-- stamps user_version 8 after it. What CloudSchema.Apply adds on every open (the godown and
-- branch columns of the documents, godowns' branch details, stock_qty per godown,
-- shop_users.permissions, user_branches, transfers) is left to it and must not be here.

-- Singletons kept as JSON under a key: company, settings, seq.
CREATE TABLE app_singleton (
    k          TEXT NOT NULL PRIMARY KEY,
    v          TEXT NOT NULL,
    updated_at TEXT NOT NULL DEFAULT (datetime('now'))
);

-- The brand, category and unit lists, each kept in the order it was given.
CREATE TABLE master_lists (
    kind       TEXT    NOT NULL,
    value      TEXT    NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0
);

CREATE INDEX master_lists_kind_index ON master_lists (kind);

-- Logins. Email and last_login_at stay NULL until set; a row written by a sync carries no
-- password and cannot sign in until one is set here.
CREATE TABLE shop_users (
    id                   TEXT    NOT NULL PRIMARY KEY,
    name                 TEXT    NOT NULL DEFAULT '',
    username             TEXT    NOT NULL DEFAULT '',
    email                TEXT,
    password             TEXT    NOT NULL DEFAULT '',
    role                 TEXT    NOT NULL DEFAULT '',
    active               INTEGER NOT NULL DEFAULT 1,
    last                 TEXT    NOT NULL DEFAULT '',
    must_change_password INTEGER NOT NULL DEFAULT 0,
    last_login_at        TEXT,
    updated_at           TEXT    NOT NULL DEFAULT (datetime('now'))
);

-- Every sign-in attempt. created_at is datetime('now') text, which the lockout compares.
CREATE TABLE login_history (
    id         INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    username   TEXT    NOT NULL,
    user_id    TEXT,
    success    INTEGER NOT NULL,
    reason     TEXT,
    device     TEXT,
    created_at TEXT    NOT NULL DEFAULT (datetime('now'))
);

CREATE INDEX login_history_username_index ON login_history (username);

CREATE TABLE brand_marks (
    brand  TEXT    NOT NULL PRIMARY KEY,
    logo   TEXT    NOT NULL DEFAULT '',
    hidden INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE salespersons (
    id   TEXT NOT NULL PRIMARY KEY,
    name TEXT NOT NULL DEFAULT ''
);

CREATE TABLE finance_companies (
    id          TEXT    NOT NULL PRIMARY KEY,
    name        TEXT    NOT NULL DEFAULT '',
    settle_days INTEGER NOT NULL DEFAULT 0,
    mdr         REAL    NOT NULL DEFAULT 0,
    tenures     TEXT    NOT NULL DEFAULT '[]',
    logo        TEXT    NOT NULL DEFAULT ''
);

CREATE TABLE godowns (
    id      TEXT    NOT NULL PRIMARY KEY,
    name    TEXT    NOT NULL,
    address TEXT    NOT NULL DEFAULT '',
    active  INTEGER NOT NULL DEFAULT 1
);

INSERT INTO godowns (id, name) VALUES ('MAIN', 'Main');

CREATE TABLE payment_accounts (
    id      TEXT NOT NULL PRIMARY KEY,
    name    TEXT NOT NULL DEFAULT '',
    type    TEXT NOT NULL DEFAULT '',
    balance REAL NOT NULL DEFAULT 0
);

-- The tills the code names by id: A1 cash, A2 bank, A3 UPI, A4 card, A5 cheques in hand.
INSERT INTO payment_accounts (id, name, type) VALUES
    ('A1', 'Cash in till', 'cash'), ('A2', 'Bank current account', 'bank'), ('A3', 'UPI', 'upi'),
    ('A4', 'Card machine', 'card'), ('A5', 'Cheques in hand', 'cheque');

CREATE TABLE items (
    id            TEXT    NOT NULL PRIMARY KEY,
    name          TEXT    NOT NULL DEFAULT '',
    brand         TEXT    NOT NULL DEFAULT '',
    category      TEXT    NOT NULL DEFAULT '',
    model         TEXT    NOT NULL DEFAULT '',
    variant       TEXT    NOT NULL DEFAULT '',
    tracking      TEXT    NOT NULL DEFAULT '',
    hsn           TEXT    NOT NULL DEFAULT '',
    tax_rate      REAL    NOT NULL DEFAULT 0,
    mrp           REAL    NOT NULL DEFAULT 0,
    purchase_rate REAL    NOT NULL DEFAULT 0,
    sale_rate     REAL    NOT NULL DEFAULT 0,
    min_rate      REAL    NOT NULL DEFAULT 0,
    warranty      INTEGER NOT NULL DEFAULT 0,
    reorder       INTEGER NOT NULL DEFAULT 0,
    unit          TEXT    NOT NULL DEFAULT '',
    barcode       TEXT    NOT NULL DEFAULT '',
    active        INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE parties (
    id           TEXT    NOT NULL PRIMARY KEY,
    type         TEXT    NOT NULL DEFAULT 'customer',
    name         TEXT    NOT NULL DEFAULT '',
    mobile       TEXT    NOT NULL DEFAULT '',
    address      TEXT    NOT NULL DEFAULT '',
    city         TEXT    NOT NULL DEFAULT '',
    pin          TEXT    NOT NULL DEFAULT '',
    state        TEXT    NOT NULL DEFAULT '',
    state_code   TEXT    NOT NULL DEFAULT '',
    gstin        TEXT    NOT NULL DEFAULT '',
    opening      REAL    NOT NULL DEFAULT 0,
    balance      REAL    NOT NULL DEFAULT 0,
    credit_limit REAL    NOT NULL DEFAULT 0,
    walk_in      INTEGER NOT NULL DEFAULT 0,
    draft        INTEGER NOT NULL DEFAULT 0,
    email        TEXT    NOT NULL DEFAULT ''
);

-- The counter's default buyer for a bill with no name typed (BillingViewModel.FreshCart).
INSERT INTO parties (id, type, name, walk_in) VALUES ('P1', 'customer', 'Walk-in customer', 1);

-- Counted stock, one row per item; CloudSchema rebuilds it keyed per godown.
CREATE TABLE stock_qty (
    item_id  TEXT    NOT NULL PRIMARY KEY,
    qty      INTEGER NOT NULL DEFAULT 0,
    avg_cost REAL    NOT NULL DEFAULT 0
);

-- One row per handset or serialised piece. Blank IMEIs and serials are stored as NULL, so
-- the unique indexes only hold between real ones. The columns stand in the order Migrate's
-- steps leave them, godown_id last.
CREATE TABLE stock_units (
    id            TEXT NOT NULL PRIMARY KEY,
    item_id       TEXT NOT NULL,
    imei1         TEXT,
    imei2         TEXT,
    serial        TEXT,
    source        TEXT NOT NULL DEFAULT 'purchase'
                  CHECK (source IN ('purchase', 'opening', 'exchange')),
    purchase_id   TEXT NOT NULL DEFAULT '',
    cost          REAL NOT NULL DEFAULT 0,
    status        TEXT NOT NULL DEFAULT 'in_stock'
                  CHECK (status IN ('in_stock', 'sold', 'returned', 'damaged',
                                    'written_off')),
    in_date       TEXT NOT NULL DEFAULT '',
    invoice_no    TEXT NOT NULL DEFAULT '',
    sold_date     TEXT NOT NULL DEFAULT '',
    sale_rate     REAL NOT NULL DEFAULT 0,
    party_id      TEXT,
    note          TEXT,
    label_printed TEXT,
    godown_id     TEXT NOT NULL DEFAULT 'MAIN'
);

CREATE UNIQUE INDEX stock_units_imei1_unique  ON stock_units (imei1);
CREATE UNIQUE INDEX stock_units_imei2_unique  ON stock_units (imei2);
CREATE UNIQUE INDEX stock_units_serial_unique ON stock_units (serial);
CREATE INDEX stock_units_item_id_index    ON stock_units (item_id);
CREATE INDEX stock_units_status_index     ON stock_units (status);
CREATE INDEX stock_units_invoice_no_index ON stock_units (invoice_no);
CREATE INDEX stock_units_godown_id_index  ON stock_units (godown_id);

CREATE TABLE purchases (
    id          TEXT NOT NULL PRIMARY KEY,
    bill_no     TEXT NOT NULL DEFAULT '',
    date        TEXT NOT NULL DEFAULT '',
    supplier_id TEXT NOT NULL DEFAULT '',
    taxable     REAL NOT NULL DEFAULT 0,
    cgst        REAL NOT NULL DEFAULT 0,
    sgst        REAL NOT NULL DEFAULT 0,
    igst        REAL NOT NULL DEFAULT 0,
    freight     REAL NOT NULL DEFAULT 0,
    total       REAL NOT NULL DEFAULT 0,
    notes       TEXT NOT NULL DEFAULT '',
    by          TEXT NOT NULL DEFAULT '',
    gst         INTEGER
);

-- A purchase's lines in the order they were entered; units is a JSON list of unit ids.
CREATE TABLE purchase_lines (
    purchase_id TEXT    NOT NULL,
    line_no     INTEGER NOT NULL,
    item_id     TEXT    NOT NULL DEFAULT '',
    qty         INTEGER NOT NULL DEFAULT 0,
    rate        REAL    NOT NULL DEFAULT 0,
    taxable     REAL    NOT NULL DEFAULT 0,
    tax_rate    REAL    NOT NULL DEFAULT 0,
    cgst        REAL    NOT NULL DEFAULT 0,
    sgst        REAL    NOT NULL DEFAULT 0,
    igst        REAL    NOT NULL DEFAULT 0,
    total       REAL    NOT NULL DEFAULT 0,
    units       TEXT    NOT NULL DEFAULT '[]',
    PRIMARY KEY (purchase_id, line_no)
);

CREATE TABLE invoices (
    id              TEXT    NOT NULL PRIMARY KEY,
    no              TEXT    NOT NULL DEFAULT '',
    date            TEXT    NOT NULL DEFAULT '',
    party_id        TEXT    NOT NULL DEFAULT '',
    gstin           TEXT    NOT NULL DEFAULT '',
    b2b             INTEGER NOT NULL DEFAULT 0,
    place_of_supply TEXT    NOT NULL DEFAULT '',
    inter_state     INTEGER NOT NULL DEFAULT 0,
    salesperson     TEXT    NOT NULL DEFAULT '',
    type            TEXT    NOT NULL DEFAULT '',
    status          TEXT    NOT NULL DEFAULT 'active',
    cancel_reason   TEXT    NOT NULL DEFAULT '',
    cancelled_by    TEXT,
    cancelled_at    TEXT,
    settle          TEXT,
    taxable         REAL    NOT NULL DEFAULT 0,
    discount        REAL    NOT NULL DEFAULT 0,
    cgst            REAL    NOT NULL DEFAULT 0,
    sgst            REAL    NOT NULL DEFAULT 0,
    igst            REAL    NOT NULL DEFAULT 0,
    other_charges   REAL    NOT NULL DEFAULT 0,
    round_off       REAL    NOT NULL DEFAULT 0,
    grand_total     REAL    NOT NULL DEFAULT 0,
    exchange        REAL    NOT NULL DEFAULT 0,
    net_payable     REAL    NOT NULL DEFAULT 0,
    tax_summary     TEXT    NOT NULL DEFAULT '[]',
    due             REAL    NOT NULL DEFAULT 0,
    due_date        TEXT,
    reprints        INTEGER NOT NULL DEFAULT 0,
    by              TEXT    NOT NULL DEFAULT '',
    time            TEXT    NOT NULL DEFAULT '',
    note            TEXT
);

-- No key on idx: a line keeps the idx it was read with, so an edited bill may repeat one.
CREATE TABLE invoice_lines (
    invoice_id TEXT    NOT NULL,
    idx        INTEGER NOT NULL DEFAULT 0,
    item_id    TEXT    NOT NULL DEFAULT '',
    name       TEXT    NOT NULL DEFAULT '',
    hsn        TEXT    NOT NULL DEFAULT '',
    tax_rate   REAL    NOT NULL DEFAULT 0,
    qty        INTEGER NOT NULL DEFAULT 0,
    rate       REAL    NOT NULL DEFAULT 0,
    disc       REAL    NOT NULL DEFAULT 0,
    unit_ids   TEXT    NOT NULL DEFAULT '[]',
    warranty   INTEGER NOT NULL DEFAULT 0,
    taxable    REAL    NOT NULL DEFAULT 0,
    tax        REAL    NOT NULL DEFAULT 0,
    cgst       REAL    NOT NULL DEFAULT 0,
    sgst       REAL    NOT NULL DEFAULT 0,
    igst       REAL    NOT NULL DEFAULT 0,
    total      REAL    NOT NULL DEFAULT 0
);

CREATE INDEX invoice_lines_invoice_id_index ON invoice_lines (invoice_id);

-- One row per payment leg; extra holds the leg's other fields as JSON.
CREATE TABLE invoice_payments (
    invoice_id TEXT    NOT NULL,
    leg_no     INTEGER NOT NULL,
    mode       TEXT    NOT NULL DEFAULT '',
    amount     REAL    NOT NULL DEFAULT 0,
    account_id TEXT    NOT NULL DEFAULT '',
    extra      TEXT    NOT NULL DEFAULT '{}',
    PRIMARY KEY (invoice_id, leg_no)
);

CREATE TABLE payments (
    id          TEXT NOT NULL PRIMARY KEY,
    type        TEXT NOT NULL DEFAULT 'receipt',
    date        TEXT NOT NULL DEFAULT '',
    party_id    TEXT NOT NULL DEFAULT '',
    account_id  TEXT NOT NULL DEFAULT '',
    amount      REAL NOT NULL DEFAULT 0,
    ref         TEXT NOT NULL DEFAULT '',
    mode        TEXT,
    status      TEXT,
    bank        TEXT,
    cheque_date TEXT,
    note        TEXT NOT NULL DEFAULT '',
    allocations TEXT NOT NULL DEFAULT '[]'
);

-- Credit notes, keyed by their number; lines is JSON.
CREATE TABLE sale_returns (
    no          TEXT NOT NULL PRIMARY KEY,
    date        TEXT NOT NULL DEFAULT '',
    invoice_no  TEXT NOT NULL DEFAULT '',
    party_id    TEXT NOT NULL DEFAULT '',
    lines       TEXT NOT NULL DEFAULT '[]',
    taxable     REAL NOT NULL DEFAULT 0,
    cgst        REAL NOT NULL DEFAULT 0,
    sgst        REAL NOT NULL DEFAULT 0,
    igst        REAL NOT NULL DEFAULT 0,
    total       REAL NOT NULL DEFAULT 0,
    refund_mode TEXT NOT NULL DEFAULT '',
    reason      TEXT NOT NULL DEFAULT '',
    by          TEXT NOT NULL DEFAULT ''
);

-- Debit notes, keyed by their number; units is a JSON list of unit ids.
CREATE TABLE purchase_returns (
    no          TEXT NOT NULL PRIMARY KEY,
    date        TEXT NOT NULL DEFAULT '',
    purchase_id TEXT NOT NULL DEFAULT '',
    supplier_id TEXT NOT NULL DEFAULT '',
    units       TEXT NOT NULL DEFAULT '[]',
    taxable     REAL NOT NULL DEFAULT 0,
    reason      TEXT NOT NULL DEFAULT '',
    by          TEXT NOT NULL DEFAULT ''
);

-- Stock corrections, only ever added; the id orders them, newest last.
CREATE TABLE adjustments (
    id      INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    date    TEXT    NOT NULL DEFAULT '',
    item_id TEXT    NOT NULL DEFAULT '',
    unit_id TEXT    NOT NULL DEFAULT '',
    type    TEXT    NOT NULL DEFAULT '',
    qty     INTEGER NOT NULL DEFAULT 0,
    reason  TEXT    NOT NULL DEFAULT '',
    note    TEXT    NOT NULL DEFAULT '',
    by      TEXT    NOT NULL DEFAULT ''
);

-- The audit trail, only ever added; the id orders it, newest last.
CREATE TABLE audit_logs (
    id     INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
    date   TEXT    NOT NULL DEFAULT '',
    user   TEXT    NOT NULL DEFAULT '',
    module TEXT    NOT NULL DEFAULT '',
    action TEXT    NOT NULL DEFAULT '',
    reason TEXT    NOT NULL DEFAULT ''
);
