/*
 * Keeps the app's working data in a SQLite file: catalogue, customers, couriers, orders with their
 * items, a supplier-invoice cache, a settings row and sync bookkeeping. The constructor runs
 * Initialize once, which creates missing tables, adds columns older files lack and builds indexes.
 * After that, each method opens its own short-lived connection through Open. Server data is
 * written by the Upsert methods, keyed on server ids. Orders made on this device go in through
 * InsertOrder and are later tied to their server copy by MarkOrderSynced or UpsertOrderCore. Order
 * reads go through QueryOrders, which attaches item rows in batches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.IO;
using Microsoft.Data.Sqlite;
using CalnoLor.Native.Models;

namespace CalnoLor.Native.Data
{
    /// <summary>
    /// Holds no open connection or cached rows between calls, only the connection string. Writes
    /// from several connections contend through SQLite's file locks and wait up to the busy timeout
    /// that Open sets.
    /// </summary>
    public class LocalDatabase
    {
        /// <summary>
        /// Built once in the constructor as "Data Source=" plus the path. Open creates a new
        /// connection from it for each call.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Resolves to the per-user local application data folder, subfolder CalnoLor, file
        /// local.db. It is used whenever the constructor is given no path.
        /// </summary>
        public static string DefaultPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalnoLor", "local.db");

        public LocalDatabase(string dbPath = null)
        {
            // A null path selects DefaultPath, so callers can omit the argument.
            dbPath ??= DefaultPath;
            // SQLite creates the database file on first open but not missing parent folders, so
            // the folder is made first. CreateDirectory does nothing when the folder already
            // exists.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath));
            _connectionString = $"Data Source={dbPath}";
            // Schema setup runs inside the constructor, so later methods can rely on the tables
            // and migrated columns being present once an instance exists.
            Initialize();
        }

        /// <summary>
        /// The caller owns the returned connection and disposes it, which each caller here does
        /// with using. busy_timeout is a per-connection setting, so it is issued on every open. A
        /// statement that meets a lock held by another connection retries for up to 5000 ms before
        /// failing with a busy error.
        /// </summary>
        private SqliteConnection Open()
        {
            var conn = new SqliteConnection(_connectionString);
            conn.Open();
            using var pragma = conn.CreateCommand();
            pragma.CommandText = "PRAGMA busy_timeout = 5000;";
            pragma.ExecuteNonQuery();
            return conn;
        }

        private void Initialize()
        {
            using var conn = Open();
            using (var pragma = conn.CreateCommand())
            {
                // WAL mode is stored in the database file itself, so setting it once here covers
                // the connections Open makes later. In WAL mode, readers are not blocked while
                // another connection writes.
                pragma.CommandText = "PRAGMA journal_mode=WAL;";
                pragma.ExecuteNonQuery();
            }
            using var cmd = conn.CreateCommand();
            // IF NOT EXISTS lets this script run on each start without error, but it leaves an
            // existing table's columns as they were. That is why the ALTER steps follow, for files
            // created before some columns existed. settings and sync_state are held to a single
            // row by CHECK (id = 1).
            cmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS products (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                category TEXT,
                price REAL NOT NULL,
                discount_type TEXT NOT NULL DEFAULT 'none',
                discount_value REAL NOT NULL DEFAULT 0,
                is_active INTEGER NOT NULL DEFAULT 1,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS categories (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS pending_product_ops (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                op_type TEXT NOT NULL,       -- 'create' | 'update'
                product_id INTEGER,          -- برای update؛ create نداره (سرور تعیینش می‌کنه)
                payload_json TEXT NOT NULL,
                created_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS customers (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                mobile TEXT,
                uphone TEXT,
                address TEXT,
                lat REAL, lng REAL,
                credit_balance REAL NOT NULL DEFAULT 0,
                debt_balance REAL NOT NULL DEFAULT 0,
                sub_code TEXT,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS couriers (
                id INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                mobile TEXT,
                is_active INTEGER NOT NULL DEFAULT 1,
                is_available INTEGER NOT NULL DEFAULT 1,
                updated_at TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS orders (
                id INTEGER PRIMARY KEY,
                server_id INTEGER,
                local_guid TEXT NOT NULL UNIQUE,
                invoice_number TEXT,
                order_type TEXT NOT NULL,
                payment_method TEXT NOT NULL,
                payment_status TEXT NOT NULL,
                status TEXT NOT NULL,
                customer_id INTEGER, customer_name TEXT, customer_address TEXT, customer_mobile TEXT,
                courier_id INTEGER, courier_name TEXT,
                table_number TEXT, waiter_name TEXT, notes TEXT,
                discount_amount REAL NOT NULL DEFAULT 0,
                discount_type TEXT NOT NULL DEFAULT 'none',
                discount_value REAL NOT NULL DEFAULT 0,
                delivery_fare REAL NOT NULL DEFAULT 0,
                tax_amount REAL NOT NULL DEFAULT 0,
                tax_rate REAL NOT NULL DEFAULT 0,
                debt_paid REAL NOT NULL DEFAULT 0,
                credit_used REAL NOT NULL DEFAULT 0,
                total_amount REAL NOT NULL DEFAULT 0,
                is_edited INTEGER NOT NULL DEFAULT 0,
                synced_to_server INTEGER NOT NULL DEFAULT 0,
                created_at TEXT NOT NULL,
                edited_at TEXT,
                user_lat REAL,
                user_lng REAL
            );
            CREATE TABLE IF NOT EXISTS order_items (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                order_id INTEGER NOT NULL,
                product_id INTEGER,
                name TEXT NOT NULL,
                quantity INTEGER NOT NULL,
                unit_price REAL NOT NULL,
                total REAL NOT NULL
            );
            CREATE INDEX IF NOT EXISTS idx_order_items_order ON order_items(order_id);
            CREATE TABLE IF NOT EXISTS settings (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                data TEXT NOT NULL
            );
            CREATE TABLE IF NOT EXISTS sync_state (
                id INTEGER PRIMARY KEY CHECK (id = 1),
                last_full_sync TEXT,
                last_delta_sync TEXT,
                long_term_backfill_until TEXT
            );
            CREATE TABLE IF NOT EXISTS supplier_invoices_cache (
                id INTEGER PRIMARY KEY,
                supplier_id INTEGER NOT NULL,
                supplier_name TEXT,
                invoice_date TEXT NOT NULL,
                total_amount REAL NOT NULL DEFAULT 0,
                payment_status TEXT NOT NULL DEFAULT 'unpaid',
                payment_type_main TEXT,
                notes TEXT
            );
            CREATE INDEX IF NOT EXISTS idx_supplier_invoices_cache_date ON supplier_invoices_cache(invoice_date);
            ";
            // Microsoft.Data.Sqlite runs each statement in the command text in turn, so the whole
            // script executes in this one call. products, categories, customers, couriers and the
            // invoice cache take the ids of the server rows written into them. orders uses a local
            // rowid and keeps the server's id in server_id.
            cmd.ExecuteNonQuery();

            // Migration
            try { using var mig = conn.CreateCommand(); mig.CommandText = "ALTER TABLE products ADD COLUMN category_id INTEGER"; mig.ExecuteNonQuery(); }
            catch (SqliteException) { /* موجود است */ }

            // Each ALTER adds a column that newer files already have from the CREATE script. There
            // SQLite rejects the duplicate column, and the SqliteException is caught, so these
            // steps can run on every start. The catch takes any SqliteException, not only the
            // duplicate-column one.
            try { using var m2 = conn.CreateCommand(); m2.CommandText = "ALTER TABLE orders ADD COLUMN server_id INTEGER"; m2.ExecuteNonQuery(); }
            catch (SqliteException) { /* موجود است */ }

            // Migration - مختصات موقعیت کاربر در زمان ثبت فاکتور
            foreach (var colName in new[] { "user_lat", "user_lng" })
            {
                // One try per column, so a file that already has user_lat still gets user_lng
                // added.
                try
                {
                    using var mg = conn.CreateCommand();
                    mg.CommandText = $"ALTER TABLE orders ADD COLUMN {colName} REAL";
                    mg.ExecuteNonQuery();
                }
                catch (SqliteException) { /* موجود است */ }
            }

            // Migration - شماره همراه دوم مشتری
            try { using (var mg = conn.CreateCommand()) { mg.CommandText = "ALTER TABLE customers ADD COLUMN uphone TEXT"; mg.ExecuteNonQuery(); } }
            catch (SqliteException) { /* موجود است */ }

            // Adds the column read by GetLongTermBackfillUntil to sync_state tables made before
            // that column existed.
            try { using (var mg = conn.CreateCommand()) { mg.CommandText = "ALTER TABLE sync_state ADD COLUMN long_term_backfill_until TEXT"; mg.ExecuteNonQuery(); } }
            catch (SqliteException) { /* موجود است */ }

            // The indexes are built after the migrations because idx_orders_server_id names
            // server_id, which an older orders table only has once its ALTER has run. They back
            // the lookups in UpsertOrderCore, MarkOrdersSettled, UpdateOrderStatus, the date-range
            // order queries and GetUnsyncedOrders.
            try
            {
                using var idx = conn.CreateCommand();
                idx.CommandText = @"
                CREATE INDEX IF NOT EXISTS idx_orders_server_id ON orders(server_id);
                CREATE INDEX IF NOT EXISTS idx_orders_created_at ON orders(created_at);
                CREATE INDEX IF NOT EXISTS idx_orders_customer_created ON orders(customer_id, created_at);
                CREATE INDEX IF NOT EXISTS idx_orders_invoice ON orders(invoice_number);
                CREATE INDEX IF NOT EXISTS idx_orders_synced ON orders(synced_to_server);";
                idx.ExecuteNonQuery();
            }
            catch (SqliteException) { /* موجود است */ }
        }

        // ---- پاک کردن کل دیتا ----

        public void WipeAllData()
        {
            // Clears the rows of all ten tables but keeps the schema, so the instance stays usable
            // and a later LoadSettings returns a fresh AppSettings. The deletes share one
            // transaction. If one fails, Commit is never reached and disposing the transaction
            // rolls back the others.
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            // Table names are fixed literals because SQLite cannot bind a table name as a
            // parameter. A plain DELETE leaves the AUTOINCREMENT counters in sqlite_sequence, so
            // new pending_product_ops and order_items ids continue past the old ones.
            var tables = new[] {
                "order_items", "orders", "pending_product_ops", "products", "categories",
                "customers", "couriers", "settings", "sync_state", "supplier_invoices_cache"
            };

            foreach (var table in tables)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = $"DELETE FROM {table}";
                cmd.ExecuteNonQuery();
            }

            // Commit must come before VACUUM, because SQLite refuses to run VACUUM inside an open
            // transaction.
            tx.Commit();

            // VACUUM برای فشرده‌سازی فایل بعد از پاک‌سازی
            using var vacuum = conn.CreateCommand();
            // VACUUM rebuilds the database file so the space held by the deleted rows is returned.
            vacuum.CommandText = "VACUUM";
            vacuum.ExecuteNonQuery();
        }

        // ---- Products ----

        public void UpsertProducts(IEnumerable<Product> products)
        {
            // Category names are copied into each product row here, so categories must be stored
            // before products for the names to appear. A category renamed later shows in
            // products.category only after its products are upserted again.
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            // map برای گرفتن نام دسته‌بندی از روی category_id (که هر محصول می‌تونه داشته باشه)
            var catNames = new Dictionary<int, string>();
            // The category table is loaded once before the loop, so each product costs a
            // dictionary lookup rather than a query.
            using (var catCmd = conn.CreateCommand())
            {
                catCmd.Transaction = tx;
                catCmd.CommandText = "SELECT id, name FROM categories";
                using var r = catCmd.ExecuteReader();
                while (r.Read()) catNames[r.GetInt32(0)] = r.GetString(1);
            }

            foreach (var p in products)
            {
                // Example: CategoryId 3 with category 3 stored as "Drinks" gives "Drinks".
                // CategoryId 9 with no stored category 9 gives null, and a null CategoryId also
                // gives null.
                string catName = p.CategoryId.HasValue && catNames.TryGetValue(p.CategoryId.Value, out var n) ? n : null;

                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // REPLACE deletes any row with the same id and inserts a new one, so a column
                // missing from the list would fall back to its default. All nine columns of
                // products are listed, so none is reset.
                cmd.CommandText = @"REPLACE INTO products
                (id, name, category, category_id, price, discount_type, discount_value, is_active, updated_at)
                VALUES (@id,@name,@cat,@catId,@price,@dt,@dv,@active,@upd)";
                cmd.Parameters.AddWithValue("@id", p.Id);
                cmd.Parameters.AddWithValue("@name", p.Name ?? "");
                // SQL NULL is passed as DBNull.Value. The cast to object lets ?? choose between
                // the value and DBNull.
                cmd.Parameters.AddWithValue("@cat", (object)catName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@catId", (object)p.CategoryId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@price", p.Price);
                cmd.Parameters.AddWithValue("@dt", p.DiscountType);
                cmd.Parameters.AddWithValue("@dv", p.DiscountValue);
                cmd.Parameters.AddWithValue("@active", p.IsActive ? 1 : 0);
                // The "o" round-trip format keeps full precision and the kind marker, and
                // GetProducts parses it back with DateTime.Parse.
                cmd.Parameters.AddWithValue("@upd", p.UpdatedAt.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        public void UpsertCategories(IEnumerable<Category> categories)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var c in categories)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Keyed by the server's category id. The copies of the name already stored in
                // products are not touched here.
                cmd.CommandText = "REPLACE INTO categories (id, name, updated_at) VALUES (@id,@name,@upd)";
                cmd.Parameters.AddWithValue("@id", c.Id);
                cmd.Parameters.AddWithValue("@name", c.Name ?? "");
                cmd.Parameters.AddWithValue("@upd", c.UpdatedAt.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        public List<Category> GetCategories()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Sorted by name for display. updated_at holds the "o" string written by
            // UpsertCategories and is parsed back into a DateTime.
            cmd.CommandText = "SELECT id, name, updated_at FROM categories ORDER BY name";
            using var reader = cmd.ExecuteReader();
            var list = new List<Category>();
            while (reader.Read())
            {
                list.Add(new Category
                {
                    Id = reader.GetInt32(0),
                    Name = reader.GetString(1),
                    UpdatedAt = DateTime.Parse(reader.GetString(2))
                });
            }
            return list;
        }

        /// <summary>
        /// آپدیت یک محصول واحد در دیتابیس محلی.
        /// </summary>
        public void UpsertSingleProductLocal(Product p)
        {
            // Goes through UpsertProducts so that a single edit fills the category name the same
            // way a full sync does, in its own connection and transaction.
            UpsertProducts(new[] { p });
        }

        // ---- Pending product ops (offline create/edit) ----

        public void QueueProductOp(string opType, int? productId, string payloadJson)
        {
            // Appends one operation to the offline queue without checking opType or the payload
            // text. productId null is stored as NULL. created_at is local time in "o" form and is
            // not returned by GetPendingProductOps.
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO pending_product_ops (op_type, product_id, payload_json, created_at)
                             VALUES (@op,@pid,@payload,@created)";
            cmd.Parameters.AddWithValue("@op", opType);
            cmd.Parameters.AddWithValue("@pid", (object)productId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@payload", payloadJson);
            cmd.Parameters.AddWithValue("@created", DateTime.Now.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Ordered by the AUTOINCREMENT id, which only grows, so operations come back in the order
        /// they were queued. A replay therefore applies an update after the create queued before
        /// it. The returned Id is what RemovePendingProductOp takes once an op has been sent.
        /// </summary>
        public List<(int Id, string Kind, int? ProductId, string PayloadJson)> GetPendingProductOps()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id, op_type, product_id, payload_json FROM pending_product_ops ORDER BY id";
            using var reader = cmd.ExecuteReader();
            var list = new List<(int, string, int?, string)>();
            while (reader.Read())
            {
                list.Add((
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.IsDBNull(2) ? null : reader.GetInt32(2),
                    reader.GetString(3)));
            }
            return list;
        }

        /// <summary>
        /// Deleting an id that is no longer present changes nothing and raises no error.
        /// </summary>
        public void RemovePendingProductOp(int id)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM pending_product_ops WHERE id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Under SQLite's ascending order, NULL sorts before any text, so products without a
        /// category come first, then the rest by category and name. activeOnly false also returns
        /// rows with is_active 0.
        /// </summary>
        public List<Product> GetProducts(bool activeOnly = true)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = activeOnly
                ? "SELECT * FROM products WHERE is_active = 1 ORDER BY category, name"
                : "SELECT * FROM products ORDER BY category, name";
            using var reader = cmd.ExecuteReader();
            var list = new List<Product>();
            while (reader.Read())
            {
                // category_id is only ever added by the migration, so its position is looked up by
                // name like the other columns.
                int catIdIdx = reader.GetOrdinal("category_id");
                list.Add(new Product
                {
                    Id = reader.GetInt32(reader.GetOrdinal("id")),
                    Name = reader.GetString(reader.GetOrdinal("name")),
                    Category = reader.IsDBNull(reader.GetOrdinal("category")) ? null : reader.GetString(reader.GetOrdinal("category")),
                    CategoryId = reader.IsDBNull(catIdIdx) ? null : reader.GetInt32(catIdIdx),
                    Price = (decimal)reader.GetDouble(reader.GetOrdinal("price")),
                    DiscountType = reader.GetString(reader.GetOrdinal("discount_type")),
                    DiscountValue = (decimal)reader.GetDouble(reader.GetOrdinal("discount_value")),
                    IsActive = reader.GetInt32(reader.GetOrdinal("is_active")) == 1,
                    UpdatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("updated_at")))
                });
            }
            return list;
        }

        // ---- Customers ----

        public void UpsertCustomers(IEnumerable<Customer> customers)
        {
            // REPLACE by the server's customer id overwrites the whole row, including credit and
            // debt balances, with the values sent. Nothing stored locally is kept.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var c in customers)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"REPLACE INTO customers
                (id, name, mobile, uphone, address, lat, lng, credit_balance, debt_balance, sub_code, updated_at)
                VALUES (@id,@name,@mobile,@uphone,@addr,@lat,@lng,@credit,@debt,@sub,@upd)";
                cmd.Parameters.AddWithValue("@id", c.Id);
                cmd.Parameters.AddWithValue("@name", c.Name ?? "");
                cmd.Parameters.AddWithValue("@mobile", (object)c.Mobile ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@uphone", (object)c.Uphone ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@addr", (object)c.Address ?? DBNull.Value);
                // Lat and Lng are nullable. A missing coordinate is stored as NULL rather than 0.
                cmd.Parameters.AddWithValue("@lat", (object)c.Lat ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@lng", (object)c.Lng ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@credit", c.CreditBalance);
                cmd.Parameters.AddWithValue("@debt", c.DebtBalance);
                cmd.Parameters.AddWithValue("@sub", (object)c.SubCode ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@upd", c.UpdatedAt.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Columns are read by name because uphone sits after mobile in a freshly created table but
        /// at the end of one where the migration added it, so positions differ between files.
        /// </summary>
        public List<Customer> GetCustomers(string searchText = null)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // One pattern is matched against four columns. A search for ab becomes %ab% and
                // matches any row whose name, mobile, uphone or sub_code contains ab. SQLite's
                // LIKE ignores case only for ASCII letters, and a % or _ typed in the search text
                // acts as a wildcard.
                cmd.CommandText = "SELECT * FROM customers WHERE name LIKE @q OR mobile LIKE @q OR uphone LIKE @q OR sub_code LIKE @q ORDER BY id DESC";
                cmd.Parameters.AddWithValue("@q", $"%{searchText}%");
            }
            else
            {
                // Null, empty or whitespace-only search text lists all customers, highest id
                // first.
                cmd.CommandText = "SELECT * FROM customers ORDER BY id DESC";
            }
            using var reader = cmd.ExecuteReader();
            var list = new List<Customer>();
            while (reader.Read())
            {
                list.Add(new Customer
                {
                    Id = reader.GetInt32(reader.GetOrdinal("id")),
                    Name = reader.GetString(reader.GetOrdinal("name")),
                    Mobile = reader.IsDBNull(reader.GetOrdinal("mobile")) ? null : reader.GetString(reader.GetOrdinal("mobile")),
                    Uphone = reader.IsDBNull(reader.GetOrdinal("uphone")) ? null : reader.GetString(reader.GetOrdinal("uphone")),
                    Address = reader.IsDBNull(reader.GetOrdinal("address")) ? null : reader.GetString(reader.GetOrdinal("address")),
                    Lat = reader.IsDBNull(reader.GetOrdinal("lat")) ? null : reader.GetDouble(reader.GetOrdinal("lat")),
                    Lng = reader.IsDBNull(reader.GetOrdinal("lng")) ? null : reader.GetDouble(reader.GetOrdinal("lng")),
                    CreditBalance = (decimal)reader.GetDouble(reader.GetOrdinal("credit_balance")),
                    DebtBalance = (decimal)reader.GetDouble(reader.GetOrdinal("debt_balance")),
                    SubCode = reader.IsDBNull(reader.GetOrdinal("sub_code")) ? null : reader.GetString(reader.GetOrdinal("sub_code")),
                    UpdatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("updated_at")))
                });
            }
            return list;
        }

        public string GetCustomerSubCode(int customerId)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT sub_code FROM customers WHERE id = @id LIMIT 1";
            cmd.Parameters.AddWithValue("@id", customerId);
            var result = cmd.ExecuteScalar();
            // ExecuteScalar gives null when no customer has this id and DBNull when that row's
            // sub_code is NULL. Both come back as null.
            return result == null || result == DBNull.Value ? null : (string)result;
        }

        // ---- Couriers ----

        public void UpsertCouriers(IEnumerable<Courier> couriers)
        {
            // Writes couriers by server id while keeping the availability flag set on this device
            // through SetCourierAvailability.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var c in couriers)
            {
                using var cmd = conn.CreateCommand();
                // The COALESCE subquery is evaluated before REPLACE removes the old row, so an
                // existing courier keeps its stored is_available and only a new id takes
                // c.IsAvailable. Example: courier 5 was set to 0 locally, and a sync sending
                // IsAvailable true still writes 0. A new courier 8 sent as true gets 1.
                cmd.CommandText = @"REPLACE INTO couriers
                (id, name, mobile, is_active, is_available, updated_at)
                VALUES (@id,@name,@mobile,@active,COALESCE((SELECT is_available FROM couriers WHERE id=@id),@avail),@upd)";
                cmd.Parameters.AddWithValue("@id", c.Id);
                cmd.Parameters.AddWithValue("@name", c.Name ?? "");
                cmd.Parameters.AddWithValue("@mobile", (object)c.Mobile ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@active", c.IsActive ? 1 : 0);
                cmd.Parameters.AddWithValue("@avail", c.IsAvailable ? 1 : 0);
                cmd.Parameters.AddWithValue("@upd", c.UpdatedAt.ToString("o"));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        // ---- Supplier invoices cache ----

        public void UpsertSupplierInvoices(IEnumerable<SupplierInvoice> invoices)
        {
            // InvoiceDate is stored as the string given. The range methods compare it as text
            // against "yyyy-MM-dd" bounds, so it has to begin with that form for the filters to
            // select the right rows.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var s in invoices)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"REPLACE INTO supplier_invoices_cache
                (id, supplier_id, supplier_name, invoice_date, total_amount, payment_status, payment_type_main, notes)
                VALUES (@id,@sid,@sname,@date,@total,@status,@ptype,@notes)";
                cmd.Parameters.AddWithValue("@id", s.Id);
                cmd.Parameters.AddWithValue("@sid", s.SupplierId);
                cmd.Parameters.AddWithValue("@sname", (object)s.SupplierName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@date", s.InvoiceDate);
                // The decimal is cast to double to match the REAL column.
                // GetSupplierInvoicesInRange casts it back to decimal.
                cmd.Parameters.AddWithValue("@total", (double)s.TotalAmount);
                cmd.Parameters.AddWithValue("@status", s.PaymentStatus);
                cmd.Parameters.AddWithValue("@ptype", (object)s.PaymentTypeMain ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@notes", (object)s.Notes ?? DBNull.Value);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// فاکتورهای کش‌شده تأمین‌کنندگان در بازه تاریخ.
        /// supplierId=null یعنی همه تأمین‌کنندگان.
        /// </summary>
        public List<SupplierInvoice> GetSupplierInvoicesInRange(DateTime from, DateTime to, int? supplierId = null)
        {
            // invoice_date is compared as text. The lower bound carries no time and the upper
            // bound does, which decides whether invoices on the last day are included.
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT id, supplier_id, supplier_name, invoice_date, total_amount, payment_status, payment_type_main, notes
                             FROM supplier_invoices_cache
                             WHERE invoice_date >= @from AND invoice_date <= @to" +
                (supplierId.HasValue ? " AND supplier_id = @sid" : "") +
                " ORDER BY invoice_date DESC";
            // Formatted as date only, so any invoice on the from day qualifies: both "yyyy-MM-dd"
            // and "yyyy-MM-dd hh:mm:ss" for that day sort at or after it.
            cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Formatted with a time. Example: with to at midnight of a day, an invoice_date of
            // just that date sorts before "that date 00:00:00" as a shorter prefix and is
            // included. The same day stored with a time of 10:00:00 sorts after it and is left
            // out.
            cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            // @sid is bound only when the clause naming it was appended above.
            if (supplierId.HasValue) cmd.Parameters.AddWithValue("@sid", supplierId.Value);
            var list = new List<SupplierInvoice>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                list.Add(new SupplierInvoice
                {
                    Id = reader.GetInt32(0),
                    SupplierId = reader.GetInt32(1),
                    SupplierName = reader.IsDBNull(2) ? null : reader.GetString(2),
                    InvoiceDate = reader.GetString(3),
                    TotalAmount = (decimal)reader.GetDouble(4),
                    PaymentStatus = reader.GetString(5),
                    PaymentTypeMain = reader.IsDBNull(6) ? null : reader.GetString(6),
                    Notes = reader.IsDBNull(7) ? null : reader.GetString(7)
                });
            }
            return list;
        }

        /// <summary>
        /// Drops the cached invoices dated within the range, so refilling it from the server also
        /// drops the invoices deleted there. The bounds compare as in GetSupplierInvoicesInRange.
        /// </summary>
        public void DeleteSupplierInvoicesInRange(DateTime from, DateTime to)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // No supplier filter applies here, so a refill of the range has to bring back every
            // supplier's invoices for it, or the others stay deleted.
            cmd.CommandText = "DELETE FROM supplier_invoices_cache WHERE invoice_date >= @from AND invoice_date <= @to";
            cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// فاکتورهای قدیمی‌تر از retentionDays روز رو پاک می‌کنه.
        /// </summary>
        public void PurgeOldSupplierInvoices(int retentionDays)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM supplier_invoices_cache WHERE invoice_date < @cutoff";
            // Example: retentionDays 30 gives a cutoff date 30 days before today. The comparison
            // is strict, so invoices on the cutoff day are kept, including ones stored with a time
            // on that day. retentionDays 0 deletes everything dated before today.
            cmd.Parameters.AddWithValue("@cutoff", DateTime.Today.AddDays(-retentionDays).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// activeOnly filters on is_active as sent by the server, not on the locally set
        /// is_available flag.
        /// </summary>
        public List<Courier> GetCouriers(bool activeOnly = true)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = activeOnly
                ? "SELECT * FROM couriers WHERE is_active = 1 ORDER BY name"
                : "SELECT * FROM couriers ORDER BY name";
            using var reader = cmd.ExecuteReader();
            var list = new List<Courier>();
            while (reader.Read())
            {
                list.Add(new Courier
                {
                    Id = reader.GetInt32(reader.GetOrdinal("id")),
                    Name = reader.GetString(reader.GetOrdinal("name")),
                    Mobile = reader.IsDBNull(reader.GetOrdinal("mobile")) ? null : reader.GetString(reader.GetOrdinal("mobile")),
                    IsActive = reader.GetInt32(reader.GetOrdinal("is_active")) == 1,
                    IsAvailable = reader.GetInt32(reader.GetOrdinal("is_available")) == 1,
                    UpdatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("updated_at")))
                });
            }
            return list;
        }

        /// <summary>
        /// The flag is local only. UpsertCouriers' COALESCE keeps it through later syncs of the
        /// same courier.
        /// </summary>
        public void SetCourierAvailability(int courierId, bool isAvailable)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE couriers SET is_available=@a WHERE id=@id";
            cmd.Parameters.AddWithValue("@a", isAvailable ? 1 : 0);
            cmd.Parameters.AddWithValue("@id", courierId);
            cmd.ExecuteNonQuery();
        }

        // ---- Orders ----

        public int InsertOrder(Order order)
        {
            // Stores an order made on this device. server_id stays NULL, and synced_to_server
            // comes from the order, so the order is listed by GetUnsyncedOrders while that is
            // false. local_guid is UNIQUE, so a guid already stored makes the insert throw
            // SqliteException. A null guid is stored as "", which likewise fits only one order.
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                // The trailing SELECT last_insert_rowid() makes ExecuteScalar return the new row's
                // id, since the INSERT itself yields no rows.
                cmd.CommandText = @"INSERT INTO orders
                (local_guid, invoice_number, order_type, payment_method, payment_status, status,
                 customer_id, customer_name, customer_address, customer_mobile,
                 courier_id, courier_name, table_number, waiter_name, notes,
                 discount_amount, discount_type, discount_value, delivery_fare,
                 tax_amount, tax_rate, debt_paid, credit_used, total_amount,
                 is_edited, synced_to_server, created_at, edited_at, user_lat, user_lng)
                VALUES
                (@guid,@inv,@otype,@pmethod,@pstatus,@status,
                 @cid,@cname,@caddr,@cmobile,
                 @courid,@courname,@table,@waiter,@notes,
                 @disc,@disctype,@discval,@fare,
                 @tax,@taxrate,@debtpaid,@creditused,@total,
                 @edited,@synced,@created,@editedat,@ulat,@ulng);
                SELECT last_insert_rowid();";
                cmd.Parameters.AddWithValue("@guid", order.LocalGuid ?? "");
                cmd.Parameters.AddWithValue("@inv", (object)order.InvoiceNumber ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@otype", order.OrderType ?? "");
                cmd.Parameters.AddWithValue("@pmethod", order.PaymentMethod ?? "");
                cmd.Parameters.AddWithValue("@pstatus", order.PaymentStatus ?? "");
                cmd.Parameters.AddWithValue("@status", order.Status ?? "");
                cmd.Parameters.AddWithValue("@cid", (object)order.CustomerId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cname", (object)order.CustomerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@caddr", (object)order.CustomerAddress ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cmobile", (object)order.CustomerMobile ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@courid", (object)order.CourierId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@courname", (object)order.CourierName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@table", (object)order.TableNumber ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@waiter", (object)order.WaiterName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@notes", (object)order.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@disc", order.DiscountAmount);
                cmd.Parameters.AddWithValue("@disctype", order.DiscountType ?? "");
                cmd.Parameters.AddWithValue("@discval", order.DiscountValue);
                cmd.Parameters.AddWithValue("@fare", order.DeliveryFare);
                cmd.Parameters.AddWithValue("@tax", order.TaxAmount);
                cmd.Parameters.AddWithValue("@taxrate", order.TaxRate);
                cmd.Parameters.AddWithValue("@debtpaid", order.DebtPaid);
                cmd.Parameters.AddWithValue("@creditused", order.CreditUsed);
                cmd.Parameters.AddWithValue("@total", order.TotalAmount);
                cmd.Parameters.AddWithValue("@edited", order.IsEdited ? 1 : 0);
                cmd.Parameters.AddWithValue("@synced", order.SyncedToServer ? 1 : 0);
                cmd.Parameters.AddWithValue("@created", order.CreatedAt.ToString("o"));
                cmd.Parameters.AddWithValue("@editedat", (object)order.EditedAt?.ToString("o") ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ulat", (object)order.UserLat ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ulng", (object)order.UserLng ?? DBNull.Value);
                // order.Id is overwritten with the local row id before the items are inserted,
                // because each item row stores it as order_id. The caller's object sees the new id
                // as well.
                order.Id = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Item rows get their ids from AUTOINCREMENT. The Id of the item objects passed in is
            // not updated.
            foreach (var item in order.Items)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO order_items (order_id, product_id, name, quantity, unit_price, total)
                VALUES (@oid,@pid,@name,@qty,@price,@total)";
                cmd.Parameters.AddWithValue("@oid", order.Id);
                cmd.Parameters.AddWithValue("@pid", item.ProductId);
                cmd.Parameters.AddWithValue("@name", item.Name ?? "");
                cmd.Parameters.AddWithValue("@qty", item.Quantity);
                cmd.Parameters.AddWithValue("@price", item.UnitPrice);
                cmd.Parameters.AddWithValue("@total", item.Total);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
            return order.Id;
        }

        /// <summary>
        /// The order is matched by its local id. synced_to_server takes order.SyncedToServer, so an
        /// order passed with it false shows up again in GetUnsyncedOrders.
        /// </summary>
        public void UpdateOrderFull(Order order)
        {
            using var conn = Open();
            using var tx = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                // status, courier, tax_rate, debt_paid, invoice_number, server_id and created_at are
                // not in this SET list and keep their stored values. tax_amount is written, since the
                // order screen works it out again from the edited items. is_edited is always set to 1.
                cmd.CommandText = @"UPDATE orders SET
                order_type=@otype, payment_method=@pmethod, payment_status=@pstatus,
                customer_id=@cid, customer_name=@cname, customer_address=@caddr, customer_mobile=@cmobile,
                table_number=@table, waiter_name=@waiter, notes=@notes,
                discount_amount=@disc, discount_type=@disctype, discount_value=@discval, delivery_fare=@fare,
                credit_used=@creditused, total_amount=@total, tax_amount=@tax,
                is_edited=1, edited_at=@editedat, synced_to_server=@synced,
                user_lat=@ulat, user_lng=@ulng
                WHERE id=@id";
                cmd.Parameters.AddWithValue("@otype", order.OrderType ?? "");
                cmd.Parameters.AddWithValue("@pmethod", order.PaymentMethod ?? "");
                cmd.Parameters.AddWithValue("@pstatus", order.PaymentStatus ?? "");
                cmd.Parameters.AddWithValue("@cid", (object)order.CustomerId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cname", (object)order.CustomerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@caddr", (object)order.CustomerAddress ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cmobile", (object)order.CustomerMobile ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@table", (object)order.TableNumber ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@waiter", (object)order.WaiterName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@notes", (object)order.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@disc", order.DiscountAmount);
                cmd.Parameters.AddWithValue("@disctype", order.DiscountType ?? "");
                cmd.Parameters.AddWithValue("@discval", order.DiscountValue);
                cmd.Parameters.AddWithValue("@fare", order.DeliveryFare);
                cmd.Parameters.AddWithValue("@creditused", order.CreditUsed);
                cmd.Parameters.AddWithValue("@total", order.TotalAmount);
                cmd.Parameters.AddWithValue("@tax", order.TaxAmount);
                // A null EditedAt falls back to the current local time, so edited_at is always
                // filled after this update.
                cmd.Parameters.AddWithValue("@editedat", (order.EditedAt ?? DateTime.Now).ToString("o"));
                cmd.Parameters.AddWithValue("@synced", order.SyncedToServer ? 1 : 0);
                cmd.Parameters.AddWithValue("@ulat", (object)order.UserLat ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ulng", (object)order.UserLng ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", order.Id);
                cmd.ExecuteNonQuery();
            }

            // Items are replaced wholesale rather than compared: the old rows are deleted and the
            // current list is reinserted, so the items get new ids on each edit.
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM order_items WHERE order_id = @oid";
                cmd.Parameters.AddWithValue("@oid", order.Id);
                cmd.ExecuteNonQuery();
            }

            foreach (var item in order.Items)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO order_items (order_id, product_id, name, quantity, unit_price, total)
                VALUES (@oid,@pid,@name,@qty,@price,@total)";
                cmd.Parameters.AddWithValue("@oid", order.Id);
                cmd.Parameters.AddWithValue("@pid", item.ProductId);
                cmd.Parameters.AddWithValue("@name", item.Name ?? "");
                cmd.Parameters.AddWithValue("@qty", item.Quantity);
                cmd.Parameters.AddWithValue("@price", item.UnitPrice);
                cmd.Parameters.AddWithValue("@total", item.Total);
                cmd.ExecuteNonQuery();
            }

            tx.Commit();
        }

        /// <summary>
        /// A null courierId or courierName writes NULL to that column. Nothing here checks that the
        /// courier exists.
        /// </summary>
        public void AssignCourier(int orderId, int? courierId, string courierName)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE orders SET courier_id = @cid, courier_name = @cname WHERE id = @id";
            cmd.Parameters.AddWithValue("@cid", (object)courierId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@cname", (object)courierName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", orderId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A null lat or lng writes NULL. Only the row with this local id changes.
        /// </summary>
        public void SetOrderLocation(int localOrderId, double? lat, double? lng)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE orders SET user_lat = @lat, user_lng = @lng WHERE id = @id";
            cmd.Parameters.AddWithValue("@lat", (object)lat ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@lng", (object)lng ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", localOrderId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Writes order_type, payment_method and the status column. payment_status and
        /// synced_to_server keep their stored values.
        /// </summary>
        public void UpdateOrderTypePaymentStatus(int localOrderId, string orderType, string paymentMethod, string status)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE orders SET order_type = @ot, payment_method = @pm, status = @st WHERE id = @id";
            cmd.Parameters.AddWithValue("@ot", orderType);
            cmd.Parameters.AddWithValue("@pm", paymentMethod);
            cmd.Parameters.AddWithValue("@st", status);
            cmd.Parameters.AddWithValue("@id", localOrderId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// آپدیت وضعیت فاکتور بر اساس شماره سرور یا شماره فاکتور.
        /// برگردوند true وقتی یک ردیف آپدیت شد.
        /// </summary>
        public bool UpdateOrderStatus(int? serverId, string invoiceNumber, string status)
        {
            // At least one key is needed. With neither, no connection is opened and the result is
            // false.
            if (!serverId.HasValue && string.IsNullOrWhiteSpace(invoiceNumber)) return false;
            using var conn = Open();
            if (serverId.HasValue)
            {
                using var cmd = conn.CreateCommand();
                // status <> @s makes a row that already holds this status count as not updated.
                // Example: the row with server_id 42 is already 'done' and 'done' is sent, so 0
                // rows change and the invoice number is tried next. The method returns false if
                // that lookup also changes nothing.
                cmd.CommandText = "UPDATE orders SET status = @s WHERE server_id = @sid AND status <> @s";
                cmd.Parameters.AddWithValue("@s", status);
                cmd.Parameters.AddWithValue("@sid", serverId.Value);
                if (cmd.ExecuteNonQuery() > 0) return true;
            }
            // Reached when no serverId was given, or when serverId matched no row needing a
            // change.
            if (!string.IsNullOrWhiteSpace(invoiceNumber))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE orders SET status = @s WHERE invoice_number = @inv AND status <> @s";
                cmd.Parameters.AddWithValue("@s", status);
                cmd.Parameters.AddWithValue("@inv", invoiceNumber);
                return cmd.ExecuteNonQuery() > 0;
            }
            return false;
        }

        public Dictionary<int, string> GetOrderStatuses(DateTime from, DateTime to)
        {
            var statuses = new Dictionary<int, string>();
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // The bounds are formatted with "o" like created_at. BETWEEN includes both ends and
            // compares text, which follows time order when the values share one DateTimeKind,
            // since the "o" suffix (none, Z or an offset) depends on the kind.
            cmd.CommandText = "SELECT id, status FROM orders WHERE created_at BETWEEN @f AND @t";
            cmd.Parameters.AddWithValue("@f", from.ToString("o"));
            cmd.Parameters.AddWithValue("@t", to.ToString("o"));
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                statuses[reader.GetInt32(0)] = reader.IsDBNull(1) ? "" : reader.GetString(1);
            return statuses;
        }

        /// <summary>
        /// COALESCE keeps the stored server_id or invoice_number when null is passed for it, so a
        /// call carrying only one of them does not erase the other. synced_to_server is set to 1
        /// either way.
        /// </summary>
        public void MarkOrderSynced(int localId, int? serverOrderId, string invoiceNumber)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"UPDATE orders SET synced_to_server = 1,
            server_id = COALESCE(@sid, server_id),
            invoice_number = COALESCE(@inv, invoice_number)
            WHERE id = @id";
            cmd.Parameters.AddWithValue("@sid", (object)serverOrderId ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@inv", (object)invoiceNumber ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@id", localId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// یک فاکتور دریافتی از سرور را در دیتابیس محلی درج یا (بر اساس server_id یا local_guid) به‌روزرسانی می‌کند.
        /// </summary>
        public void UpsertOrderFromServer(Order order)
        {
            // Uses its own transaction for one order. If UpsertOrderCore throws, Commit is skipped
            // and disposing tx rolls back, so no half-written order or partial item list is left.
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            UpsertOrderCore(conn, tx, order);
            tx.Commit();
        }

        /// <summary>
        /// فاکتورهای دریافتی از سرور را در یک تراکنش در دیتابیس محلی درج یا به‌روزرسانی می‌کند.
        /// </summary>
        public void UpsertOrdersFromServer(IEnumerable<Order> orders)
        {
            // The sequence is materialised once so it can be counted without being enumerated
            // twice. An empty batch returns before opening a connection. All orders share one
            // transaction, so a failure on any one rolls back the whole batch.
            var list = orders as IList<Order> ?? orders.ToList();
            if (list.Count == 0) return;

            using var conn = Open();
            using var tx = conn.BeginTransaction();
            foreach (var order in list)
                UpsertOrderCore(conn, tx, order);
            tx.Commit();
        }

        /// <summary>
        /// On entry, order.Id holds the server's id. On exit, it holds the local row id and
        /// ServerId holds the server's id, so a caller reading Id afterwards gets the local id.
        /// </summary>
        private void UpsertOrderCore(SqliteConnection conn, SqliteTransaction tx, Order order)
        {
            int serverId = order.Id;
            // An order without a guid gets one derived from its server id to satisfy the NOT NULL
            // UNIQUE column. Example: server order 57 becomes "srv-57", and the next sync of 57
            // finds the same row.
            string guid = string.IsNullOrWhiteSpace(order.LocalGuid) ? $"srv-{serverId}" : order.LocalGuid;

            int? existingLocalId = null;
            using (var check = conn.CreateCommand())
            {
                check.Transaction = tx;
                // Matching on either key ties a server copy to the row of an order made here. Such
                // an order already carries its LocalGuid while its server_id is still NULL, so no
                // second row is created for it.
                check.CommandText = "SELECT id FROM orders WHERE server_id = @sid OR local_guid = @guid LIMIT 1";
                check.Parameters.AddWithValue("@sid", serverId);
                check.Parameters.AddWithValue("@guid", guid);
                var existing = check.ExecuteScalar();
                if (existing != null && existing != DBNull.Value) existingLocalId = Convert.ToInt32(existing);
            }

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                if (existingLocalId == null)
                {
                    // New rows from the server are stored with synced_to_server 1 and the server's
                    // id in server_id.
                    cmd.CommandText = @"INSERT INTO orders
                    (server_id, local_guid, invoice_number, order_type, payment_method, payment_status, status,
                     customer_id, customer_name, customer_address, customer_mobile,
                     courier_id, courier_name, table_number, waiter_name, notes,
                     discount_amount, discount_type, discount_value, delivery_fare,
                     tax_amount, tax_rate, debt_paid, credit_used, total_amount,
                     is_edited, synced_to_server, created_at, edited_at, user_lat, user_lng)
                    VALUES
                    (@sid,@guid,@inv,@otype,@pmethod,@pstatus,@status,
                     @cid,@cname,@caddr,@cmobile,
                     @courid,@courname,@table,@waiter,@notes,
                     @disc,@disctype,@discval,@fare,
                     @tax,@taxrate,@debtpaid,@creditused,@total,
                     @edited,1,@created,@editedat,@ulat,@ulng);
                    SELECT last_insert_rowid();";
                }
                else
                {
                    // Rewrites every server field on the existing row, including courier, status
                    // and user_lat/user_lng, with the server's values. local_guid and created_at
                    // keep what was first stored. SELECT @id returns the existing local id so both
                    // branches end in the same ExecuteScalar.
                    cmd.CommandText = @"UPDATE orders SET
                    server_id=@sid, invoice_number=@inv, order_type=@otype, payment_method=@pmethod,
                    payment_status=@pstatus, status=@status,
                    customer_id=@cid, customer_name=@cname, customer_address=@caddr, customer_mobile=@cmobile,
                    courier_id=@courid, courier_name=@courname, table_number=@table, waiter_name=@waiter, notes=@notes,
                    discount_amount=@disc, discount_type=@disctype, discount_value=@discval, delivery_fare=@fare,
                    tax_amount=@tax, tax_rate=@taxrate, debt_paid=@debtpaid, credit_used=@creditused, total_amount=@total,
                    is_edited=@edited, synced_to_server=1, edited_at=@editedat,
                    user_lat=@ulat, user_lng=@ulng
                    WHERE id=@id;
                    SELECT @id;";
                    cmd.Parameters.AddWithValue("@id", existingLocalId.Value);
                }

                cmd.Parameters.AddWithValue("@sid", serverId);
                cmd.Parameters.AddWithValue("@guid", guid);
                cmd.Parameters.AddWithValue("@inv", (object)order.InvoiceNumber ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@otype", order.OrderType ?? "");
                cmd.Parameters.AddWithValue("@pmethod", order.PaymentMethod ?? "");
                cmd.Parameters.AddWithValue("@pstatus", order.PaymentStatus ?? "");
                cmd.Parameters.AddWithValue("@status", order.Status ?? "");
                cmd.Parameters.AddWithValue("@cid", (object)order.CustomerId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cname", (object)order.CustomerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@caddr", (object)order.CustomerAddress ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@cmobile", (object)order.CustomerMobile ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@courid", (object)order.CourierId ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@courname", (object)order.CourierName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@table", (object)order.TableNumber ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@waiter", (object)order.WaiterName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@notes", (object)order.Notes ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@disc", order.DiscountAmount);
                cmd.Parameters.AddWithValue("@disctype", order.DiscountType ?? "");
                cmd.Parameters.AddWithValue("@discval", order.DiscountValue);
                cmd.Parameters.AddWithValue("@fare", order.DeliveryFare);
                cmd.Parameters.AddWithValue("@tax", order.TaxAmount);
                cmd.Parameters.AddWithValue("@taxrate", order.TaxRate);
                cmd.Parameters.AddWithValue("@debtpaid", order.DebtPaid);
                cmd.Parameters.AddWithValue("@creditused", order.CreditUsed);
                cmd.Parameters.AddWithValue("@total", order.TotalAmount);
                cmd.Parameters.AddWithValue("@edited", order.IsEdited ? 1 : 0);
                cmd.Parameters.AddWithValue("@created", order.CreatedAt.ToString("o"));
                cmd.Parameters.AddWithValue("@editedat", (object)order.EditedAt?.ToString("o") ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ulat", (object)order.UserLat ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@ulng", (object)order.UserLng ?? DBNull.Value);
                // The trailing SELECT of either branch supplies the local id here.
                order.Id = Convert.ToInt32(cmd.ExecuteScalar());
                order.ServerId = serverId;
            }

            // Items are replaced with the server's list: old rows go and order.Items is written
            // fresh.
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "DELETE FROM order_items WHERE order_id = @oid";
                cmd.Parameters.AddWithValue("@oid", order.Id);
                cmd.ExecuteNonQuery();
            }

            foreach (var item in order.Items)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = @"INSERT INTO order_items (order_id, product_id, name, quantity, unit_price, total)
                VALUES (@oid,@pid,@name,@qty,@price,@total)";
                cmd.Parameters.AddWithValue("@oid", order.Id);
                // ProductId is written as given, including 0. QueryOrders maps a NULL product_id
                // back to 0 as well.
                cmd.Parameters.AddWithValue("@pid", item.ProductId);
                cmd.Parameters.AddWithValue("@name", item.Name ?? "");
                cmd.Parameters.AddWithValue("@qty", item.Quantity);
                cmd.Parameters.AddWithValue("@price", item.UnitPrice);
                cmd.Parameters.AddWithValue("@total", item.Total);
                cmd.ExecuteNonQuery();
            }
        }

        public List<Order> GetUnsyncedOrders()
        {
            // There is no ORDER BY, so the list comes back in whatever order SQLite yields the
            // rows.
            return QueryOrders("WHERE synced_to_server = 0");
        }

        public Order GetOrderById(int id)
        {
            // FirstOrDefault returns null when no row has this local id.
            return QueryOrders("WHERE id = @id", ("@id", id)).FirstOrDefault();
        }

        public List<Order> GetOpenOrders()
        {
            // 'open' is a literal match, and rows with any other status text are left out.
            return QueryOrders("WHERE status = 'open' ORDER BY created_at DESC");
        }

        public List<Order> GetOrdersByCourier(int courierId)
        {
            return QueryOrders("WHERE courier_id = @cid ORDER BY created_at DESC", ("@cid", courierId));
        }

        public List<Order> GetOrdersInRange(DateTime from, DateTime to)
        {
            // Both ends are inclusive and compared as "o" text, as in GetOrderStatuses.
            return QueryOrders("WHERE created_at BETWEEN @f AND @t ORDER BY created_at DESC",
                ("@f", from.ToString("o")), ("@t", to.ToString("o")));
        }

        public List<Order> GetOrdersByCustomer(int customerId, DateTime from, DateTime to)
        {
            // Ascending by created_at, unlike the other list queries, and filtered by customer
            // first, which the customer/created_at index serves.
            return QueryOrders("WHERE customer_id = @cid AND created_at BETWEEN @f AND @t ORDER BY created_at ASC",
                ("@cid", customerId), ("@f", from.ToString("o")), ("@t", to.ToString("o")));
        }

        /// <summary>
        /// فاکتورهای با این server_idها رو با روش پرداخت داده‌شده پرداخت‌شده علامت می‌زنه.
        /// </summary>
        public void MarkOrdersSettled(IEnumerable<int> serverIds, string paymentMethod)
        {
            // Duplicates are dropped first so no id takes a parameter slot twice. An empty list
            // returns before opening a connection. Example: 1000 distinct ids run as three UPDATEs
            // of 400, 400 and 200 ids inside one transaction.
            var ids = serverIds.Distinct().ToList();
            if (ids.Count == 0) return;
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            for (int start = 0; start < ids.Count; start += 400)
            {
                var chunk = ids.Skip(start).Take(400).ToList();
                // Parameter names restart at @p0 in each chunk, because each chunk is its own
                // command.
                var inClause = string.Join(",", chunk.Select((_, i) => "@p" + i));
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;
                // Rows with a NULL server_id never match, so local orders that have not been
                // synced stay untouched.
                cmd.CommandText = $"UPDATE orders SET payment_status='paid', payment_method=@m WHERE server_id IN ({inClause})";
                cmd.Parameters.AddWithValue("@m", paymentMethod);
                for (int i = 0; i < chunk.Count; i++) cmd.Parameters.AddWithValue("@p" + i, chunk[i]);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// whereClause is appended after "SELECT * FROM orders " as raw SQL, so it may carry an
        /// ORDER BY as well, and values go in by name through extraParams. The order rows are read
        /// first and that reader is closed. Items are then fetched for those ids in batches of 400
        /// and attached.
        /// </summary>
        private List<Order> QueryOrders(string whereClause, params (string name, object value)[] extraParams)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM orders " + whereClause;
            foreach (var p in extraParams) cmd.Parameters.AddWithValue(p.name, p.value);
            var orders = new List<Order>();
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Columns are read by name, so the ALTER-added columns at the end of older
                    // orders tables map the same as in new ones. A NULL invoice_number becomes "",
                    // while other optional texts stay null. REAL money columns are cast from
                    // double to decimal.
                    var order = new Order
                    {
                        Id = reader.GetInt32(reader.GetOrdinal("id")),
                        ServerId = reader.IsDBNull(reader.GetOrdinal("server_id")) ? null : reader.GetInt32(reader.GetOrdinal("server_id")),
                        LocalGuid = reader.GetString(reader.GetOrdinal("local_guid")),
                        InvoiceNumber = reader.IsDBNull(reader.GetOrdinal("invoice_number")) ? "" : reader.GetString(reader.GetOrdinal("invoice_number")),
                        OrderType = reader.GetString(reader.GetOrdinal("order_type")),
                        PaymentMethod = reader.GetString(reader.GetOrdinal("payment_method")),
                        PaymentStatus = reader.GetString(reader.GetOrdinal("payment_status")),
                        Status = reader.GetString(reader.GetOrdinal("status")),
                        CustomerId = reader.IsDBNull(reader.GetOrdinal("customer_id")) ? null : reader.GetInt32(reader.GetOrdinal("customer_id")),
                        CustomerName = reader.IsDBNull(reader.GetOrdinal("customer_name")) ? null : reader.GetString(reader.GetOrdinal("customer_name")),
                        CustomerAddress = reader.IsDBNull(reader.GetOrdinal("customer_address")) ? null : reader.GetString(reader.GetOrdinal("customer_address")),
                        CustomerMobile = reader.IsDBNull(reader.GetOrdinal("customer_mobile")) ? null : reader.GetString(reader.GetOrdinal("customer_mobile")),
                        CourierId = reader.IsDBNull(reader.GetOrdinal("courier_id")) ? null : reader.GetInt32(reader.GetOrdinal("courier_id")),
                        CourierName = reader.IsDBNull(reader.GetOrdinal("courier_name")) ? null : reader.GetString(reader.GetOrdinal("courier_name")),
                        TableNumber = reader.IsDBNull(reader.GetOrdinal("table_number")) ? null : reader.GetString(reader.GetOrdinal("table_number")),
                        WaiterName = reader.IsDBNull(reader.GetOrdinal("waiter_name")) ? null : reader.GetString(reader.GetOrdinal("waiter_name")),
                        Notes = reader.IsDBNull(reader.GetOrdinal("notes")) ? null : reader.GetString(reader.GetOrdinal("notes")),
                        DiscountAmount = (decimal)reader.GetDouble(reader.GetOrdinal("discount_amount")),
                        DiscountType = reader.GetString(reader.GetOrdinal("discount_type")),
                        DiscountValue = (decimal)reader.GetDouble(reader.GetOrdinal("discount_value")),
                        DeliveryFare = (decimal)reader.GetDouble(reader.GetOrdinal("delivery_fare")),
                        TaxAmount = (decimal)reader.GetDouble(reader.GetOrdinal("tax_amount")),
                        TaxRate = (decimal)reader.GetDouble(reader.GetOrdinal("tax_rate")),
                        DebtPaid = (decimal)reader.GetDouble(reader.GetOrdinal("debt_paid")),
                        CreditUsed = (decimal)reader.GetDouble(reader.GetOrdinal("credit_used")),
                        TotalAmount = (decimal)reader.GetDouble(reader.GetOrdinal("total_amount")),
                        IsEdited = reader.GetInt32(reader.GetOrdinal("is_edited")) == 1,
                        SyncedToServer = reader.GetInt32(reader.GetOrdinal("synced_to_server")) == 1,
                        CreatedAt = DateTime.Parse(reader.GetString(reader.GetOrdinal("created_at"))),
                        EditedAt = reader.IsDBNull(reader.GetOrdinal("edited_at")) ? null : DateTime.Parse(reader.GetString(reader.GetOrdinal("edited_at"))),
                        UserLat = reader.IsDBNull(reader.GetOrdinal("user_lat")) ? null : reader.GetDouble(reader.GetOrdinal("user_lat")),
                        UserLng = reader.IsDBNull(reader.GetOrdinal("user_lng")) ? null : reader.GetDouble(reader.GetOrdinal("user_lng"))
                    };
                    orders.Add(order);
                }
            }

            // With no orders, there are no items to fetch.
            if (orders.Count == 0) return orders;

            var byOrder = new Dictionary<int, List<OrderItem>>();
            // Keeps each IN list well below SQLite's default cap on bound parameters in one
            // statement.
            const int chunkSize = 400;
            // Example: 1000 orders give three item queries of 400, 400 and 200 ids.
            for (int start = 0; start < orders.Count; start += chunkSize)
            {
                var chunk = orders.Skip(start).Take(chunkSize).ToList();
                var inClause = string.Join(",", chunk.Select((_, idx) => "@p" + idx));
                using var itemCmd = conn.CreateCommand();
                itemCmd.CommandText = "SELECT * FROM order_items WHERE order_id IN (" + inClause + ")";
                for (int idx = 0; idx < chunk.Count; idx++) itemCmd.Parameters.AddWithValue("@p" + idx, chunk[idx].Id);
                using var itemReader = itemCmd.ExecuteReader();
                while (itemReader.Read())
                {
                    int oid = itemReader.GetInt32(itemReader.GetOrdinal("order_id"));
                    // Item rows arrive mixed across the orders of a chunk, so they are grouped by
                    // order_id first.
                    if (!byOrder.TryGetValue(oid, out var list))
                    {
                        list = new List<OrderItem>();
                        byOrder[oid] = list;
                    }
                    int qty = itemReader.GetInt32(itemReader.GetOrdinal("quantity"));
                    decimal unitPrice = (decimal)itemReader.GetDouble(itemReader.GetOrdinal("unit_price"));
                    decimal lineTotal = (decimal)itemReader.GetDouble(itemReader.GetOrdinal("total"));
                    // Example: total 30000, quantity 3 and unit_price 0 give a unit price of
                    // 10000. With quantity 0, the stored price is kept, which avoids dividing by
                    // zero.
                    if (unitPrice <= 0m && qty > 0) unitPrice = lineTotal / qty;
                    list.Add(new OrderItem
                    {
                        Id = itemReader.GetInt32(itemReader.GetOrdinal("id")),
                        OrderId = oid,
                        ProductId = itemReader.IsDBNull(itemReader.GetOrdinal("product_id")) ? 0 : itemReader.GetInt32(itemReader.GetOrdinal("product_id")),
                        Name = itemReader.GetString(itemReader.GetOrdinal("name")),
                        Quantity = qty,
                        UnitPrice = unitPrice,
                        Total = lineTotal
                    });
                }
            }
            // Orders with no item rows get nothing added. The others get their rows in the order
            // the item queries returned them.
            foreach (var order in orders)
            {
                if (byOrder.TryGetValue(order.Id, out var list)) order.Items.AddRange(list);
            }

            return orders;
        }

        // ---- Settings ----

        public void SaveSettings(AppSettings settings)
        {
            // The whole AppSettings object is serialized with default JsonSerializer options into
            // row 1. REPLACE overwrites the previous JSON entirely.
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "REPLACE INTO settings (id, data) VALUES (1, @data)";
            cmd.Parameters.AddWithValue("@data", JsonSerializer.Serialize(settings));
            cmd.ExecuteNonQuery();
        }

        public AppSettings LoadSettings()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT data FROM settings WHERE id = 1";
            var result = cmd.ExecuteScalar() as string;
            // A missing row gives defaults. Stored JSON "null" deserializes to null and also gives
            // defaults, while malformed JSON throws JsonException.
            if (result == null) return new AppSettings();
            return JsonSerializer.Deserialize<AppSettings>(result) ?? new AppSettings();
        }

        // ---- Sync state ----

        public DateTime? GetLastDeltaSync()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT last_delta_sync FROM sync_state WHERE id = 1";
            var result = cmd.ExecuteScalar() as string;
            // A missing row and a NULL column both end as null, since "as string" turns DBNull
            // into null.
            return result == null ? null : DateTime.Parse(result);
        }

        public void SetLastDeltaSync(DateTime time)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Upserts the single row. The first call creates row 1 with the other columns NULL,
            // and later calls change only last_delta_sync.
            cmd.CommandText = @"INSERT INTO sync_state (id, last_delta_sync) VALUES (1, @t)
            ON CONFLICT(id) DO UPDATE SET last_delta_sync = @t";
            cmd.Parameters.AddWithValue("@t", time.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        public void SetLastFullSync(DateTime time)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Same single-row upsert as SetLastDeltaSync, touching only last_full_sync.
            cmd.CommandText = @"INSERT INTO sync_state (id, last_full_sync) VALUES (1, @t)
            ON CONFLICT(id) DO UPDATE SET last_full_sync = @t";
            cmd.Parameters.AddWithValue("@t", time.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        // تاریخی که بارگیری بلندمدت فاکتورها تا آن انجام شده است.
        public DateTime? GetLongTermBackfillUntil()
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT long_term_backfill_until FROM sync_state WHERE id = 1";
            var result = cmd.ExecuteScalar() as string;
            // As with GetLastDeltaSync, a missing row or a NULL column gives null.
            return result == null ? null : DateTime.Parse(result);
        }

        public void SetLongTermBackfillUntil(DateTime date)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO sync_state (id, long_term_backfill_until) VALUES (1, @t)
            ON CONFLICT(id) DO UPDATE SET long_term_backfill_until = @t";
            // date.Date drops the time of day, so the stored value is midnight of that day in "o"
            // form, keeping the DateTimeKind of the argument.
            cmd.Parameters.AddWithValue("@t", date.Date.ToString("o"));
            cmd.ExecuteNonQuery();
        }
    }
}
