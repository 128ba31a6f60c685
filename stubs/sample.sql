-- Stand-in for an estimate file (.db) of the desktop estimating program, which can't be had here.
-- It holds the tables and columns that DataStore reads, and a few rows covering each amount rule.
-- Make a data folder from it:  sqlite3 stubs/data/2026年度.db < stubs/sample.sql

CREATE TABLE app_settings (key TEXT PRIMARY KEY, value TEXT);
-- 1: amounts and tax are truncated to whole yen
INSERT INTO app_settings VALUES ('opt.amount.round_mode', '1');

CREATE TABLE m_customer (id INTEGER PRIMARY KEY, name TEXT);
INSERT INTO m_customer VALUES (1, '株式会社山田建設'), (2, '佐藤 花子');

CREATE TABLE estimate_nodes (
    id INTEGER PRIMARY KEY, parent_id INTEGER, level INTEGER NOT NULL, sort_order INTEGER NOT NULL,
    name TEXT, specification TEXT, quantity REAL, unit TEXT, estimate_unit_price REAL,
    actual_quantity REAL, actual_unit TEXT, actual_unit_price REAL,
    remarks TEXT, execution_remarks TEXT, memo TEXT,
    is_hierarchy INTEGER DEFAULT 0, is_subtotal INTEGER DEFAULT 0, is_expense INTEGER DEFAULT 0,
    scale_by_quantity INTEGER DEFAULT 0,
    estimate_id TEXT, issue_date TEXT, submission_date TEXT, delivery_date TEXT, tax_rate REAL,
    project_location TEXT, customer_id INTEGER, conditions_text TEXT, cover_remarks TEXT);

-- Estimates (roots): cover fields are held on the root row.
INSERT INTO estimate_nodes (id, parent_id, level, sort_order, name, is_hierarchy, estimate_id, issue_date,
    submission_date, delivery_date, tax_rate, project_location, customer_id, conditions_text, cover_remarks) VALUES
 (1, NULL, 1, 1, '青山ビル 外壁改修工事', 1, 'C26-013', '2026-04-10', '2026-04-12', '2026-06-30', 10,
  '東京都港区', 1, '有効期限 30日
足場は別途協議', '現地調査済み'),
 (2, NULL, 1, 2, '佐藤邸 屋根塗装工事', 1, 'C26-020', '2026-05-20', NULL, NULL, 10,
  '横浜市青葉区', 2, NULL, '');

INSERT INTO estimate_nodes (id, parent_id, level, sort_order, name, specification, quantity, unit,
    estimate_unit_price, actual_quantity, actual_unit, actual_unit_price, remarks, execution_remarks,
    is_hierarchy, is_subtotal, is_expense, scale_by_quantity) VALUES
 -- 青山ビル: 仮設 405,000, then a blank-unit row (in the total, not in the subtotal), the subtotal,
 -- 防水 82,615 and 現場管理費 at 5% of the direct sum since the subtotal.
 (10,   1, 2, 1, '仮設工事', '', 1, '式', 0, 1, '式', 0, '', '', 1, 0, 0, 0),
 (101, 10, 3, 1, '足場', 'くさび緊結式', 300, 'm2', 1200, 300, 'm2', 1000, '', '', 0, 0, 0, 0),
 (102, 10, 3, 2, '養生シート', '防炎', 300, 'm2', 150, 300, 'm2', 120, '', '', 0, 0, 0, 0),
 (15,   1, 2, 2, '運搬費', '', 1, '', 10000, 1, '', 10000, '', '', 0, 0, 0, 0),
 (30,   1, 2, 3, '小計', '', 0, '', 0, 0, '', 0, '', '', 0, 1, 0, 0),
 (20,   1, 2, 4, '防水工事', '', 1, '式', 0, 1, '式', 0, '', '', 1, 0, 0, 0),
 (201, 20, 3, 1, 'シーリング 変成シリコン', '10×10', 40.5, 'm', 855, 40.5, 'm', 700, '既存撤去含む', '', 0, 0, 0, 0),
 -- a group priced per m2 and scaled by its quantity: (1,999 + 2,000) × 12
 (202, 20, 3, 2, 'ウレタン塗膜防水', 'X-2 工法', 12, 'm2', 0, 12, 'm2', 0, '', '', 1, 0, 0, 1),
 (2021, 202, 4, 1, 'ウレタン防水材', '', 1.5, 'kg', 1333, 1.5, 'kg', 1000, '', '', 0, 0, 0, 0),
 (2022, 202, 4, 2, '施工手間', '', 1, 'm2', 2000, 1, 'm2', 1500, '', '', 0, 0, 0, 0),
 (40,   1, 2, 5, '現場管理費', '', 5, '%', 0, 4, '%', 0, '', '', 0, 0, 1, 0),
 -- 佐藤邸
 (60,   2, 2, 1, '塗装工事', '', 1, '式', 0, 1, '式', 0, '', '', 1, 0, 0, 0),
 (601, 60, 3, 1, '屋根塗装 シリコン', '2回塗り', 85, 'm2', 2400, 85, 'm2', 1800, '', '', 0, 0, 0, 0),
 (602, 60, 3, 2, '高圧洗浄', '', 85, 'm2', 300, 85, 'm2', 200, '', '', 0, 0, 0, 0);

CREATE TABLE m_material (
    id INTEGER PRIMARY KEY, sort_order INTEGER, code TEXT, trade TEXT, category TEXT, name TEXT,
    spec TEXT, unit TEXT, unit_price REAL, supplier TEXT, remarks TEXT);
INSERT INTO m_material VALUES
 (1, 1, 'M-001', '防水', 'シーリング材', '変成シリコン', '333ml', '本', 980, '東邦資材', ''),
 (2, 2, 'M-002', '防水', '塗膜防水材', 'ウレタン防水材', '主剤', 'kg', 1333, '東邦資材', ''),
 (3, 3, 'M-101', '塗装', '塗料', 'シリコン塗料', '16kg', '缶', 18500, '中央塗料', '屋根用');
