/*
 * xUnit tests that run SqlDataAccessMembers<T> against a SQL Server database, reading and
 * resetting tables with SqlHelper. Category and Product map to their tables through Table, Key,
 * Column and ForeingKey attributes. ProductOptionalCategory maps the same Product table with a
 * left join to Category. xUnit builds a new class instance for each test, so the constructor
 * empties Product and then Category before every test. The tests also rely on identity values
 * growing by one. The "SqlServer" collection keeps these tests from running in parallel with other
 * classes in that collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using JALMENIA.ApplicationStandard.ApplicationBlocks.Data;
using JALMENIA.ApplicationStandard.Data;
using JALMENIA.ApplicationStandard.Data.Attributes;
using JALMENIA.ApplicationStandard.Data.SqlClient;
using Xunit;

namespace JALMENIA.ApplicationStandard.Tests
{
    [Table("Category")]
    public class Category
    {
        [Key("CategoryId", DbType.Int32, 4, true)]
        public int? CategoryId { get; set; }

        [Column("Name", DbType.String, 50, false)]
        public string Name { get; set; }
    }

    [Table("Product")]
    public class Product
    {
        [Key("ProductId", DbType.Int32, 4, true)]
        public int? ProductId { get; set; }

        [Column("Name", DbType.String, 100, false)]
        public string Name { get; set; }

        [Column("Price", DbType.Decimal, 10, false)]
        public decimal? Price { get; set; }

        [Column("Created", DbType.DateTime, 8, false)]
        public DateTime? Created { get; set; }

        [Column("Active", DbType.Boolean, 1, false)]
        public bool? Active { get; set; }

        /// <summary>
        /// This inner foreign key is what DataRelation follows to join Category. In the join test,
        /// the product without a category drops out of the inner join.
        /// </summary>
        [Column("CategoryId", DbType.Int32, 4, false)]
        [ForeingKey("Category", "CategoryId", ForeingKeyOptions.Inner)]
        public int? CategoryId { get; set; }

        [Column("Notes", DbType.String, 200, false)]
        public string Notes { get; set; }
    }

    /// <summary>The same table, joined to its category with a left join.</summary>
    [Table("Product")]
    public class ProductOptionalCategory
    {
        [Key("ProductId", DbType.Int32, 4, true)]
        public int? ProductId { get; set; }

        /// <summary>
        /// A left join instead: the join test expects all three products, one of them with a null
        /// CategoryName.
        /// </summary>
        [Column("CategoryId", DbType.Int32, 4, false)]
        [ForeingKey("Category", "CategoryId", ForeingKeyOptions.Left)]
        public int? CategoryId { get; set; }
    }

    [Collection("SqlServer")]
    public class DataAccessTests
    {
        private readonly SqlDataAccessMembers<Product> products = new SqlDataAccessMembers<Product>();
        private readonly SqlDataAccessMembers<Category> categories = new SqlDataAccessMembers<Category>();

        public DataAccessTests()
        {
            SqlHelper.ExecuteNonQuery(CommandType.Text, "delete from [Product]");
            SqlHelper.ExecuteNonQuery(CommandType.Text, "delete from [Category]");
        }

        private int AddProduct(string name, decimal? price, int? categoryId, string notes = null)
        {
            // Every product gets the same Created time and Active = true. The true argument makes
            // Insert return the new identity, which tests use as the product's id.
            return products.Insert(new Product { Name = name, Price = price, Created = new DateTime(2024, 5, 6, 7, 8, 9), Active = true, CategoryId = categoryId, Notes = notes }, null, true);
        }

        private Product ReadProduct(int id)
        {
            // Reads by key only; the test at the Read method expects null when no row has that id.
            return products.Read(new Product { ProductId = id }, null, null, null, null);
        }

        [Fact]
        public void Insert_ReturnsNewIdentityAndReadGivesAllColumns()
        {
            int first = AddProduct("Pen", 1.25m, null, "blue");
            int second = AddProduct("Book", 12.5m, null);

            Product read = ReadProduct(second);

            // Two inserts in a row are expected to get consecutive identities, for example 7 and
            // then 8.
            Assert.Equal(first + 1, second);
            Assert.Equal("Book", read.Name);
            Assert.Equal(12.5m, read.Price);
            Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), read.Created);
            Assert.True(read.Active);
            // notes defaults to null in AddProduct, so the stored Notes must come back null.
            Assert.Null(read.Notes);
        }

        [Fact]
        public void Insert_WithoutReturnId_CountsTheRowAndLeavesOutColumnsNotIncluded()
        {
            // With false the result is a row count, here 1. Notes is listed as left out, so "left
            // out" is never written and the row is later found by Name alone.
            int count = products.Insert(new Product { Name = "Pen", Notes = "left out" }, null, false, "Notes");

            Product read = products.Read(new Product { Name = "Pen" }, null, null, null, null);
            Assert.Equal(1, count);
            Assert.Null(read.Notes);
        }

        [Fact]
        public void Read_SelectColumnsFillsOnlyThoseAndMissingRowGivesNull()
        {
            int id = AddProduct("Pen", 1.25m, null, "blue");

            // Only ProductId and Name are filled, so Price reads back null though 1.25 is stored.
            Product read = products.Read(new Product { ProductId = id }, null, new[] { "ProductId", "Name" }, null, null);

            Assert.Equal("Pen", read.Name);
            Assert.Null(read.Price);
            Assert.Null(ReadProduct(id + 1));
        }

        [Fact]
        public void Update_ByKeyDiscardingNullsKeepsThemOtherwiseClearsThem()
        {
            int id = AddProduct("Pen", 1.25m, null, "blue");

            // With true, null properties are not written, so Notes stays "blue". With false, as on
            // the next Update, nulls are written, so Notes and Price are cleared.
            products.Update(new Product { ProductId = id, Name = "Red pen" }, null, true);
            Product kept = ReadProduct(id);
            products.Update(new Product { ProductId = id, Name = "Black pen" }, null, false);
            Product cleared = ReadProduct(id);

            Assert.Equal("Red pen", kept.Name);
            Assert.Equal("blue", kept.Notes);
            Assert.Equal("Black pen", cleared.Name);
            Assert.Null(cleared.Notes);
            Assert.Null(cleared.Price);
        }

        [Fact]
        public void Update_WithArgumentObjectAndNullChecks_ChangesOnlyMatchingRows()
        {
            int withNotes = AddProduct("Pen", 1m, null, "blue");
            int withoutNotes = AddProduct("Pen", 1m, null);
            int otherName = AddProduct("Book", 1m, null);

            // The where clause comes from the argument object (Name = Pen) plus null checks. Notes
            // is null matches only withoutNotes, which gets price 2. Notes is not null on the next
            // line matches only withNotes, which gets price 3. Book keeps 1.
            int changedNull = products.Update(new Product { Price = 2m }, null, true, new Product { Name = "Pen" }, new[] { "Notes" }, null);
            int changedNotNull = products.Update(new Product { Price = 3m }, null, true, new Product { Name = "Pen" }, null, new[] { "Notes" });

            Assert.Equal(1, changedNull);
            Assert.Equal(1, changedNotNull);
            Assert.Equal(3m, ReadProduct(withNotes).Price);
            Assert.Equal(2m, ReadProduct(withoutNotes).Price);
            Assert.Equal(1m, ReadProduct(otherName).Price);
            // The where clause is the key of otherName. Update returns 1 row, and its Price
            // becomes 4.
            Assert.Equal(1, products.Update(new Product { Name = "Book", Price = 4m }, null, false, new Product { ProductId = otherName }, null, null));
            Assert.Equal(4m, ReadProduct(otherName).Price);
        }

        [Fact]
        public void Delete_ByFieldsSetWithNullChecks()
        {
            int withNotes = AddProduct("Pen", 1m, null, "blue");
            int withoutNotes = AddProduct("Pen", 1m, null);
            int otherName = AddProduct("Book", 1m, null);

            // Name = Pen with Notes not null removes only withNotes. Name = Book with Notes null
            // removes otherName, whose Notes is null. withoutNotes survives both.
            int deletedNotNull = products.Delete(new Product { Name = "Pen" }, null, null, new[] { "Notes" });
            int deletedNull = products.Delete(new Product { Name = "Book" }, null, new[] { "Notes" }, null);

            Assert.Equal(1, deletedNotNull);
            Assert.Equal(1, deletedNull);
            Assert.Null(ReadProduct(withNotes));
            Assert.NotNull(ReadProduct(withoutNotes));
            Assert.Null(ReadProduct(otherName));
        }

        [Fact]
        public void List_FindOptionsAndSorting()
        {
            AddProduct("Blue pen", 2m, null);
            AddProduct("Pencil", 1m, null);
            AddProduct("Pen", 3m, null);

            // argumentStart matches names starting with "Pen": Pencil (1) and Pen (3), sorted by
            // Price; Blue pen is left out.
            IList<Product> start = products.List(new Product { Name = "Pen" }, null, FindOptions.argumentStart, null, null, null, "Price");
            // argumentBetween with "pen" is expected to match all three names, Name desc giving
            // Pencil, Pen, Blue pen.
            IList<Product> between = products.List(new Product { Name = "pen" }, null, FindOptions.argumentBetween, null, null, null, "Name desc");
            // argumentKey is expected to match only the exact name Pen.
            IList<Product> key = products.List(new Product { Name = "Pen" }, null, FindOptions.argumentKey, null, null, null);
            // A null argument object lists every row; only Name is selected, so Price is null in
            // each.
            IList<Product> unsorted = products.List(null, null, FindOptions.argumentKey, new[] { "Name" }, null, null);

            Assert.Equal(new[] { "Pencil", "Pen" }, start.Select(p => p.Name));
            Assert.Equal(new[] { "Pencil", "Pen", "Blue pen" }, between.Select(p => p.Name));
            Assert.Equal("Pen", Assert.Single(key).Name);
            Assert.Equal(3, unsorted.Count);
            Assert.Null(unsorted[0].Price);
        }

        [Fact]
        public void DataListThenUpdateDataSet_AppliesAddedChangedAndDeletedRows()
        {
            int changed = AddProduct("Pen", 1m, null);
            int deleted = AddProduct("Book", 2m, null);

            // DataList's table is edited in memory: one row renamed, one marked deleted, one added
            // without a ProductId, which is left for the database to assign.
            DataSet dataSet = products.DataList(null, null, FindOptions.argumentKey, null, null, null);
            DataTable table = dataSet.Tables[0];
            table.Select("ProductId = " + changed)[0]["Name"] = "Red pen";
            table.Select("ProductId = " + deleted)[0].Delete();
            DataRow added = table.NewRow();
            added["Name"] = "Ruler";
            added["Price"] = 4m;
            table.Rows.Add(added);
            products.UpdateDataSet("ProductId", dataSet, null);

            // Before UpdateDataSet the table holds three rows, counting the row marked deleted;
            // two afterwards means the deleted row has left the table.
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Red pen", ReadProduct(changed).Name);
            Assert.Null(ReadProduct(deleted));
            Assert.Equal(4m, products.Read(new Product { Name = "Ruler" }, null, null, null, null).Price);
        }

        [Fact]
        public void DataRelation_JoinsByForeingKeyWithValueObjectColumnsAndQueryAdditional()
        {
            int office = categories.Insert(new Category { Name = "Office" }, null, true);
            AddProduct("Pen", 1m, office);
            AddProduct("Pencil", 5m, office);
            AddProduct("Loose", 9m, null);

            // Product is filtered by its argument object (names starting with Pen, giving Pen and
            // Pencil) and contributes Name and Price. Category contributes Name. Result columns
            // are named table plus column, such as ProductPrice.
            ListColumnsRelation inner = new ListColumnsRelation();
            inner.Add(typeof(Product), new Product { Name = "Pen" }, "Name", "Price");
            inner.Add(typeof(Category), "Name");
            // The additional condition fills {0} and {1} with 2 and "Pen's": Pen (price 1) fails >
            // 2 and Pencil (5) passes, leaving one row. Loose never matches the name filter.
            DataSet innerJoin = products.DataRelation(inner, null, FindOptions.argumentStart, null, null,
                new QueryAdditional("and [Product].[Price] > {0} and [Product].[Name] <> {1}", 2, "Pen's"), "ProductName");

            ListColumnsRelation left = new ListColumnsRelation();
            left.Add(typeof(ProductOptionalCategory));
            left.Add(typeof(Category), "Name");
            DataSet leftJoin = new SqlDataAccessMembers<ProductOptionalCategory>().DataRelation(left, null, FindOptions.argumentKey, null, null, null);

            DataRow row = Assert.Single(innerJoin.Tables[0].Rows.Cast<DataRow>());
            Assert.Equal("Pencil", row["ProductName"]);
            Assert.Equal(5m, row["ProductPrice"]);
            Assert.Equal("Office", row["CategoryName"]);
            Assert.Equal(3, leftJoin.Tables[0].Rows.Count);
            Assert.Single(leftJoin.Tables[0].Select("CategoryName is null"));
        }

        [Fact]
        public void TestTable_ReadsTheSchemaWithAndWithoutTransaction()
        {
            // Expected to succeed both without a transaction and on a connection holding one.
            products.TestTable(null);

            using (SqlConnectionControl connection = new SqlConnectionControl())
            {
                connection.OpenConnection();
                IDbTransaction transaction = connection.BeginTrans();
                products.TestTable(transaction);
                // The restriction array is catalog, owner, table name and table type, so exactly
                // one row is expected, named Product.
                Assert.Equal("Product", Assert.Single(SqlHelper.GetSchema("Tables", new[] { null, null, "Product", null }, (SqlTransaction)transaction).Rows.Cast<DataRow>())["TABLE_NAME"]);
                transaction.Rollback();
            }
        }

        [Fact]
        public void GetSqlForPaging_GivesTheRowsOfThePageAndTotalRecords()
        {
            for (int i = 1; i <= 5; i++)
                AddProduct("P" + i, i, null);

            // Prices 1 to 5 belong to P1 to P5. Page 1 with size 2 returns P3 and P4, so pages
            // count from zero; true adds TotalRecords, here 5.
            string sql = products.GetSqlForPaging("select * from [Product] order by [Price]", 1, 2, true);
            DataTable page = SqlHelper.ExecuteDataset(CommandType.Text, sql).Tables[0];
            // Page 2 with size 2 starts at the fifth row, so only P5 is left.
            DataTable last = SqlHelper.ExecuteDataset(CommandType.Text, products.GetSqlForPaging("select * from [Product] order by [Price]", 2, 2, false)).Tables[0];

            Assert.Equal(new[] { "P3", "P4" }, page.Rows.Cast<DataRow>().Select(r => (string)r["Name"]));
            Assert.Equal(5L, Convert.ToInt64(page.Rows[0]["TotalRecords"]));
            Assert.Equal("P5", Assert.Single(last.Rows.Cast<DataRow>())["Name"]);
        }

        [Fact]
        public void Transaction_CommitKeepsInsertAndUpdateRollbackKeepsNeither()
        {
            int committed, rolledBack;
            using (SqlConnectionControl connection = new SqlConnectionControl())
            {
                connection.OpenConnection();
                IDbTransaction transaction = connection.BeginTrans();
                committed = products.Insert(new Product { Name = "Pen" }, transaction, true);
                products.Update(new Product { ProductId = committed, Name = "Red pen" }, transaction, true);
                transaction.Commit();

                transaction = connection.BeginTrans();
                rolledBack = products.Insert(new Product { Name = "Book" }, transaction, true);
                // Both the Book insert and the rename to Blue pen are rolled back, so Red pen from
                // the committed transaction remains.
                products.Update(new Product { ProductId = committed, Name = "Blue pen" }, transaction, true);
                transaction.Rollback();
            }

            Assert.Equal("Red pen", ReadProduct(committed).Name);
            Assert.Null(ReadProduct(rolledBack));
        }

        [Fact]
        public void BeginTrans_OnClosedConnectionThrows()
        {
            using (SqlConnectionControl connection = new SqlConnectionControl())
            {
                // xUnit's Assert.Throws<Exception> requires exactly Exception, not a derived type,
                // when BeginTrans is called before OpenConnection.
                Assert.Throws<Exception>(() => connection.BeginTrans());
            }
        }

        [Fact]
        public void MissingTable_SurfacesAsSqlException()
        {
            // Again an exact type: reading a table that does not exist must raise SqlException
            // itself, not something wrapping it.
            Assert.Throws<SqlException>(() => new SqlDataAccessMembers<Missing>().Read(new Missing { Id = 1 }, null, null, null, null));
        }

        [Table("Missing")]
        public class Missing
        {
            [Key("Id", DbType.Int32, 4, false)]
            public int? Id { get; set; }
        }
    }
}
