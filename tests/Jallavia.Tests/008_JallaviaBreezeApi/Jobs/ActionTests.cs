using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.RealTime.Action;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Xunit;

namespace Jallavia.Tests.BreezeApi.Jobs;

public class ActionTests
{
    [Fact]
    public async Task WebserviceActionPostsTheFoundObjectAsJsonWithBasicAuthentication()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var received = server.GetContextAsync();

        // The service chosen by name gets the classification node; the sample is a found object.
        var node = new DescriptorTreeNode();
        var service = new WebserviceAction.WebServiceParameter { Text = "ABB Robot" }.WebService!;
        service.DescriptorTreeNode = node;
        var sample = new Sample();
        sample.Clear(new SpatialRectangleObject(10, 20, 30, 40), 1000, "segmentation");
        sample.DescriptorHolder[node.Id] = 2;

        var post = WebserviceAction.PublishObjectToWebService("user", "secret", service.CreateJson(sample),
            new Uri($"http://127.0.0.1:{port}/objects"));

        var context = await received.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.IsType<WebserviceAction.AbbRobotWebService>(service);
        Assert.Equal("POST", context.Request.HttpMethod);
        Assert.Equal("/objects", context.Request.Url!.AbsolutePath);
        Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("user:secret")),
            context.Request.Headers["Authorization"]);
        using var body = await JsonDocument.ParseAsync(context.Request.InputStream);
        var json = body.RootElement;
        Assert.Equal(2, json.GetProperty("class").GetInt32());
        Assert.Equal(1020, json.GetProperty("startFrameNumber").GetInt64());
        Assert.Equal(1060, json.GetProperty("endFrameNumber").GetInt64());
        Assert.Equal(30, json.GetProperty("boundWidth").GetInt32());
        Assert.Equal(40, json.GetProperty("boundHeight").GetInt32());
        context.Response.Close();
        await post;
    }
}
