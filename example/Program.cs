using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Norraria;

/// <summary>
/// One short example of the library. It does the web host's part and no more: an ASP.NET application domain over
/// this folder (Web.config gives Jsql its connection string, the assemblies are in bin/) and one request that
/// carries the query string given. It fills a small table through Jsql, then prints the rows of the page that
/// Jpage.pageBuild returns, the total it stored and the pager HTML.
/// Usage: mono example/bin/Backend.Example.exe page=2
/// </summary>
public class Program : MarshalByRefObject
{
    static void Main(string[] args)
    {
        var site = (Program)ApplicationHost.CreateApplicationHost(typeof(Program), "/", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        site.Request(args.Length > 0 ? args[0] : "");
    }

    public void Request(string query)
    {
        HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/news.aspx", query), new HttpResponse(Console.Out));
        Jsql.nonQuery("drop table if exists news", 0);
        Jsql.nonQuery("create table news (id int primary key, title varchar(50))", 0);
        for (int i = 1; i <= 7; i++)
        {
            Jsql.nonQuery("insert into news (id, title) values (@id, @title)", 0, new SqlParameter("@id", i), new SqlParameter("@title", "News " + i));
        }
        int[] pSql = { 0, 1, 3, 0 };
        string pages = null;
        foreach (DataRow row in Jpage.pageBuild("news", "id", "id, title", null, "id", null, pSql, ref pages).Rows)
        {
            Console.WriteLine(row["id"] + " " + row["title"]);
        }
        Console.WriteLine("total: " + pSql[3]);
        Console.WriteLine(pages);
    }
}
