using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using Norraria;
using Xunit;

/// <summary>Jsql and Jpage against the stand-in that stubs/start.sh starts; connection string index 0.</summary>
public class BackendTests
{
    /// <summary>
    /// Made once for the class and shared by all page tests. Site derives from MarshalByRefObject,
    /// so its calls run inside this application domain.
    /// </summary>
    static readonly Site site = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

    /// <summary>A table of ids 1..rows, grp "odd" or "even", seq = id * 10.</summary>
    static void Table(string name, int rows)
    {
        Jsql.nonQuery("drop table if exists " + name, 0);
        Jsql.nonQuery("create table " + name + " (id int primary key, grp varchar(10), seq int)", 0);
        for (int i = 1; i <= rows; i++)
        {
            Jsql.nonQuery("insert into " + name + " (id, grp, seq) values (@id, @grp, @seq)", 0,
                new SqlParameter("@id", i), new SqlParameter("@grp", i % 2 == 0 ? "even" : "odd"), new SqlParameter("@seq", i * 10));
        }
    }

    [Fact]
    public void ScalarQuery()
    {
        Table("t_scalar", 5);
        // Even ids 2 and 4 have seq 20 and 40, so the maximum is 40.
        Assert.Equal(40, Jsql.scalarQuery("select max(seq) from t_scalar where grp = @g", 0, new SqlParameter("@g", "even")));
    }

    [Fact]
    public void DataCount()
    {
        Table("t_count", 5);
        Assert.Equal(5, Convert.ToInt32(Jsql.dataCount("t_count", null, 0)));
        // All 5 rows count without a condition; with grp = 'even' only ids 2 and 4 count.
        Assert.Equal(2, Convert.ToInt32(Jsql.dataCount("t_count", "grp = @g", 0, new SqlParameter("@g", "even"))));
    }

    [Fact]
    public void NonQuery()
    {
        Table("t_non", 5);
        // Ids 1..3 match, so nonQuery returns 3 affected rows, and the count read back confirms
        // it.
        Assert.Equal(3, Jsql.nonQuery("update t_non set grp = @g where id <= @n", 0, new SqlParameter("@g", "new"), new SqlParameter("@n", 3)));
        Assert.Equal(3, Convert.ToInt32(Jsql.dataCount("t_non", "grp = 'new'", 0)));
    }

    [Fact]
    public void DataQuery()
    {
        Table("t_query", 5);
        DataTable dt = Jsql.dataQuery("select id, grp from t_query where grp = @g order by id", 0, new SqlParameter("@g", "odd"));
        // Odd ids come back as 1, 3, 5, so row index 2 is id 5.
        Assert.Equal(new[] { 1, 3, 5 }, Site.Ids(dt));
        Assert.Equal("odd", dt.Rows[2]["grp"]);
    }

    [Fact]
    public void ExcuteSqlTranCommitsAll()
    {
        Table("t_tran", 2);
        // The one @id parameter serves both statements: row 3 is inserted, then its seq is set to
        // 1.
        Assert.True(Jsql.excuteSqlTran(new[] { "insert into t_tran (id, grp, seq) values (@id, 'new', 0)", "update t_tran set seq = 1 where id = @id" }, 0, new SqlParameter("@id", 3)));
        Assert.Equal(1, Convert.ToInt32(Jsql.dataCount("t_tran", "id = 3 and seq = 1", 0)));
    }

    [Fact]
    public void ExcuteSqlTranWithAFailingStatementKeepsNothing()
    {
        Table("t_fail", 2);
        // The second insert repeats primary key 1 and fails. excuteSqlTran then returns false, and
        // the insert of id 3 is not kept, so 2 rows remain.
        Assert.False(Jsql.excuteSqlTran(new[] { "insert into t_fail (id, grp, seq) values (@id, 'new', 0)", "insert into t_fail (id, grp, seq) values (1, 'dup', 0)" }, 0, new SqlParameter("@id", 3)));
        Assert.Equal(2, Convert.ToInt32(Jsql.dataCount("t_fail", null, 0)));
    }

    [Fact]
    public void PageBuildOverTable()
    {
        Table("t_page", 8);
        // 8 rows at 3 per page make 3 pages. Page 2 holds ids 4, 5, 6, so both next and last point
        // to page 3.
        var page = site.Page("page=2", "t_page", "id", 1);
        Assert.Equal(new[] { 4, 5, 6 }, page.Item1);
        Assert.Equal(8, page.Item2);
        Assert.Equal("<div class=\"page\"><a href=\"?page=1 \">首页</a><a href=\"?page=1\">上一页</a><a href=\"?page=3\">下一页</a><a href=\"?page=3\">尾页</a></div>", page.Item3);
    }

    [Theory]
    [InlineData("id", 2, null, new[] { 5, 4, 3 })]
    [InlineData("seq", 1, null, new[] { 5, 4, 3 })]
    [InlineData("seq", 2, null, new[] { 4, 5, 6 })]
    [InlineData("id", 1, "odd", new[] { 7 })]
    [InlineData("id", 2, "odd", new[] { 1 })]
    [InlineData("seq", 1, "odd", new[] { 1 })]
    [InlineData("seq", 2, "odd", new[] { 7 })]
    public void PageBuildOverTableOnALaterPage(string sortField, int order, string grp, int[] expected)
    {
        Table("t_branch", 8);
        // Reverses seq against id (id 1 → 80, id 8 → 10). The cases show order 1 sorting ascending
        // and 2 descending: seq ascending gives ids 8,7,6 | 5,4,3. With grp "odd", only ids 1, 3,
        // 5, 7 remain, so page 2 holds one row.
        Jsql.nonQuery("update t_branch set seq = 90 - id * 10", 0);
        var page = site.Page("page=2", "t_branch", sortField, order, grp);
        Assert.Equal(expected, page.Item1);
        // The stored total counts only the rows that pass the where clause: 8, or the 4 odd ids.
        Assert.Equal(grp == null ? 8 : 4, page.Item2);
    }

    [Fact]
    public void PageBuildOverTableTakesTheFirstPageForABadNumberAndTheLastPastIt()
    {
        Table("t_number", 8);
        // Missing, zero, non-numeric and negative page numbers all give page 1, whose first and
        // previous links have no href.
        foreach (string query in new[] { "", "page=0", "page=abc", "page=-1" })
        {
            var first = site.Page(query, "t_number", "id", 1);
            Assert.Equal(new[] { 1, 2, 3 }, first.Item1);
            Assert.Equal("<div class=\"page\"><a>首页</a><a>上一页</a><a href=\"?page=2\">下一页</a><a href=\"?page=3\">尾页</a></div>", first.Item3);
        }
        // Page 99 is past the 3 pages and gives page 3, ids 7 and 8, whose next and last links
        // have no href.
        var last = site.Page("page=99", "t_number", "id", 1);
        Assert.Equal(new[] { 7, 8 }, last.Item1);
        Assert.Equal("<div class=\"page\"><a href=\"?page=1 \">首页</a><a href=\"?page=2\">上一页</a><a>下一页</a><a>尾页</a></div>", last.Item3);
    }

    [Fact]
    public void PageBuildOverTableWithinOnePageHasAnEmptyPager()
    {
        Table("t_small", 3);
        // 3 rows fit on one page, so the pager div holds no links.
        var page = site.Page("page=1", "t_small", "id", 1);
        Assert.Equal(new[] { 1, 2, 3 }, page.Item1);
        Assert.Equal("<div class=\"page\"></div>", page.Item3);
    }

    [Fact]
    public void PageBuildOverQuery()
    {
        Table("t_memory", 8);
        int countPage;
        // seq > 20 keeps ids 3..8, six rows. Page 2 of size 3 is ids 6, 7, 8, and countPage is 2.
        Assert.Equal(new[] { 6, 7, 8 }, Site.Ids(Jpage.pageBuild("select * from t_memory where seq > @s order by id", 0, new[] { new SqlParameter("@s", 20) }, 2, 3, out countPage)));
        Assert.Equal(2, countPage);
    }

    [Fact]
    public void PageBuildOverQueryPastItsLastPageOrEmpty()
    {
        Table("t_memory_end", 8);
        int countPage;
        // Page 9 is past the 3 pages and gives the last page.
        Assert.Equal(new[] { 7, 8 }, Site.Ids(Jpage.pageBuild("select * from t_memory_end order by id", 0, null, 9, 3, out countPage)));
        // An empty result gives no rows and a countPage of 0.
        Assert.Empty(Jpage.pageBuild("select * from t_memory_end where id > 8", 0, null, 1, 3, out countPage).Rows);
        Assert.Equal(0, countPage);
    }
}

/// <summary>
/// The web host's part: an ASP.NET application domain over tests/ (Web.config, bin/), serving one request at a time.
/// Once System.Web's runtime starts, Mono reads the configuration as a site does, so Jpage runs where a site runs it.
/// </summary>
public class Site : MarshalByRefObject
{
    /// <summary>pageBuild over a table, key field id, page size 3, where grp = @g when grp is given: the ids, the total it stored and the pager.</summary>
    public Tuple<int[], int, string> Page(string query, string table, string sortField, int order, string grp = null)
    {
        // Each call replaces HttpContext.Current, so the query string given here is the one in
        // effect while pageBuild runs.
        HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/list.aspx", query), new HttpResponse(TextWriter.Null));
        // Index 1 is the sort order and index 2 the page size (3 rows per page in these tests).
        // pageBuild writes the total row count into index 3.
        int[] pSql = { 0, order, 3, 0 };
        string pages = null;
        DataTable dt = grp == null ? Jpage.pageBuild(table, "id", "*", null, sortField, null, pSql, ref pages)
                                   : Jpage.pageBuild(table, "id", "*", "grp = @g", sortField, null, pSql, ref pages, new SqlParameter("@g", grp));
        return Tuple.Create(Ids(dt), pSql[3], pages);
    }

    /// <summary>
    /// Convert.ToInt32 accepts whatever numeric type the id column comes back as.
    /// </summary>
    public static int[] Ids(DataTable dt) => dt.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["id"])).ToArray();
}
