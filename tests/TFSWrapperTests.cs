/*
 * Runs TFSWrapper against the TfsServer stub, which each test starts on a free loopback port with
 * a fresh temporary store folder. Each test first passes the address to EnumProjects, because the
 * later calls take only project and type names. Dispose then stops the last server and deletes the
 * store.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using jp.co.fentefen.slp;
using Xunit;

public class TFSWrapperTests : IDisposable
{
    private readonly string store = Directory.CreateTempSubdirectory().FullName;
    private readonly TFSWrapper wrapper = new TFSWrapper();
    private HttpListener server;

    public TFSWrapperTests()
    {
        // The stub credentials provider reads these process-wide variables, so they must be set
        // before any wrapper call signs in.
        Environment.SetEnvironmentVariable("TFS_USER", "alice");
        Environment.SetEnvironmentVariable("TFS_PASSWORD", "s3cret");
    }

    public void Dispose()
    {
        server?.Close();
        Directory.Delete(store, true);
    }

    /// <summary>
    /// Port 0 makes the system pick a free port. The probe is stopped so that HttpListener, or
    /// nothing at all in the unreachable case, can take that port.
    /// </summary>
    private static string FreeAddress()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://localhost:{port}/tfs/DefaultCollection/";
    }

    private string StartServer(string collectionFile = "collection.xml", string password = "s3cret")
    {
        string address = FreeAddress();
        // Only the last started server is kept, so a test that starts another must close the
        // previous one first.
        server = TfsServer.TfsServer.Start(address, collectionFile, store, "alice", password);
        return address;
    }

    [Fact]
    public void EnumProjectsListsEveryProject()
    {
        Assert.Equal("Alpha\nBeta\n", wrapper.EnumProjects(StartServer()));
    }

    [Fact]
    public void EnumWorkItemTypesListsTheProjectsTypes()
    {
        wrapper.EnumProjects(StartServer());
        Assert.Equal("Issue\nRequirement\n", wrapper.EnumWorkItemTypes("Beta"));
    }

    [Fact]
    public void EnumFieldsListsTheTypesFields()
    {
        wrapper.EnumProjects(StartServer());
        Assert.Equal("1 Title\n52 Description\n10028 Repro Steps\n", wrapper.EnumFields("Alpha", "Bug"));
    }

    [Fact]
    public void AddWorkItemSavesTheItemWithItsAttachment()
    {
        wrapper.EnumProjects(StartServer());
        string attachment = Path.GetTempFileName();
        File.WriteAllText(attachment, "手順");

        Assert.Equal("", wrapper.AddWorkItem("Alpha", "Task", "ログインできない", "説明", attachment));

        // The store was empty, so the first save is numbered 1: zero files plus one.
        XElement item = XElement.Load(Path.Combine(store, "1.xml"));
        Assert.Equal("ログインできない", item.Element("title").Value);
        Assert.Equal("説明", item.Element("description").Value);
        Assert.Equal("手順", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(item.Element("attachment").Value)));
        File.Delete(attachment);
    }

    [Fact]
    public void EnumProjectsCodesEachFailure()
    {
        // A wrong password gets 401, which the expected result codes as ####0.
        Assert.StartsWith("####0", wrapper.EnumProjects(StartServer(password: "other")));
        server.Close();
        // A missing collection file makes the server answer 503, coded as ####1.
        Assert.StartsWith("####1", wrapper.EnumProjects(StartServer(Path.Combine(store, "missing.xml"))));
        // No server listens at a fresh address, so the connection itself fails, coded as ####2.
        Assert.StartsWith("####2", wrapper.EnumProjects(FreeAddress()));
        server.Close();
        string empty = Path.Combine(store, "empty.xml");
        File.WriteAllText(empty, "<collection />");
        Assert.Equal("####3有効なプロジェクトがありません", wrapper.EnumProjects(StartServer(empty)));
    }

    [Fact]
    public void UnknownProjectGivesEmptyLists()
    {
        wrapper.EnumProjects(StartServer());
        Assert.Equal("", wrapper.EnumWorkItemTypes("Gamma"));
        Assert.Equal("", wrapper.EnumFields("Gamma", "Bug"));
    }

    [Fact]
    public void AddWorkItemRefusedSavesNothing()
    {
        wrapper.EnumProjects(StartServer());
        // Beta's types are Issue and Requirement, so Bug is not found.
        Assert.Equal("####3該当プロジェクト、ワークアイテムタイプが見つかりません", wrapper.AddWorkItem("Beta", "Bug", "t", "d", null));
        Assert.Equal("####3The field Title cannot be empty.", wrapper.AddWorkItem("Alpha", "Bug", "", "d", null));
        // The attachment is read while the XML is built, so a missing file fails before anything
        // is sent.
        Assert.StartsWith("####3", wrapper.AddWorkItem("Alpha", "Bug", "t", "d", Path.Combine(store, "missing.txt")));
        Assert.Empty(Directory.GetFiles(store));
    }
}
