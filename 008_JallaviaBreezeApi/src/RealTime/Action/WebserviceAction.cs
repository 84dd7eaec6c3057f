/*
 * Posts a JSON summary of each sample to an HTTP endpoint. The service parameter picks one of
 * three AbstractWebService variants by display name, and Init attaches the first classification
 * descriptor node to it. Perform builds the target URI from host and path, has the service
 * serialize the sample's class, frame range and spatial bounds, and starts an HTTP POST without
 * waiting for it. Basic authentication is added only when both username and password are
 * non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Action;

public class WebserviceAction : AbstractActionFunction
{
    public class Info : AbstractActionInfo
    {
        public override string Name => "WebserviceAction";

        public override AbstractBreezeFunction? CreateFunction()
        {
            return new WebserviceAction(this);
        }
    }

    /// <summary>
    /// Payload shape. With the camel-case naming policy the properties serialize as
    /// startFrameNumber, endFrameNumber, class, x, y, boundWidth and boundHeight.
    /// </summary>
    public record WebServerJsonData
    {
        public long StartFrameNumber { get; set; }

        public long EndFrameNumber { get; set; }

        public int Class { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public int BoundWidth { get; set; }

        public int BoundHeight { get; set; }
    }

    public class WebServiceParameter : TextParameter
    {
        private readonly List<AbstractWebService> services = new();

        public WebServiceParameter()
            : base("service", "")
        {
            services.Add(new PLCWebService());
            services.Add(new AbbRobotWebService());
            services.Add(new AWSWebService());
        }

        public AbstractWebService? WebService => (AbstractWebService)ValueObj;

        /// <summary>
        /// Returns the service whose ToString equals the stored text, compared case-sensitively;
        /// text matching no name falls back to the first entry, the PLC service. The same instances
        /// are returned each time, so the DescriptorTreeNode set in Init stays on them.
        /// </summary>
        public override object? ValueObj
        {
            get
            {
                var valueObj = this.ValueStr;
                for (var i = 0; i < this.services.Count; i++)
                {
                    AbstractWebService abstractWebService = this.services[i];
                    if (abstractWebService.ToString().Equals(valueObj))
                    {
                        return abstractWebService;
                    }
                }

                return this.services[0];
            }
        }
    }

    public abstract class AbstractWebService
    {
        public DescriptorTreeNode? DescriptorTreeNode { get; set; }

        public static readonly JsonSerializerOptions JsonSerializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };

        /// <summary>
        /// The class comes from the descriptor value truncated to int, and the start and end lines
        /// become frame numbers. X, Y and the bounds stay 0 when the sample has no spatial object.
        /// DescriptorTreeNode must already be set, which Init does.
        /// </summary>
        public string CreateJson(Sample sample)
        {
            WebServerJsonData json =
                new() { Class = (int)sample.DescriptorHolder[this.DescriptorTreeNode!.Id], EndFrameNumber = sample.EndLine, StartFrameNumber = sample.StartLine };
            if (sample.SpatialObject != null)
            {
                // The int casts truncate center coordinates toward zero.
                json.X = (int)sample.SpatialObject.CenterPoint.X;
                json.Y = (int)sample.SpatialObject.CenterPoint.Y;
                json.BoundHeight = sample.SpatialObject.BoundingBox.Height;
                json.BoundWidth = sample.SpatialObject.BoundingBox.Width;
            }

            return JsonSerializer.Serialize(json, JsonSerializerOptions);
        }
    }

    public class AbbRobotWebService : AbstractWebService
    {
        public override string ToString()
        {
            return "ABB Robot";
        }
    }

    public class PLCWebService : AbstractWebService
    {
        public override string ToString()
        {
            return "PLC";
        }
    }

    public class AWSWebService : AbstractWebService
    {
        public override string ToString()
        {
            return "AWS";
        }
    }


    private readonly TextParameter ipParameter;

    private readonly TextParameter pathParameter;

    private readonly TextParameter passwordParameter;

    private readonly TextParameter usernameParameter;

    private readonly WebServiceParameter serviceName;

    /// <summary>
    /// Service instance taken from the parameter in Init and used for every sample.
    /// </summary>
    private AbstractWebService webService;

    public WebserviceAction(AbstractBreezeFunctionInfo info)
        : base(info)
    {
        AddParameter(ipParameter = new TextParameter("host", ""));
        AddParameter(pathParameter = new TextParameter("path", ""));
        AddParameter(usernameParameter = new TextParameter("username", ""));
        AddParameter(passwordParameter = new TextParameter("password", ""));
        AddParameter(serviceName = new WebServiceParameter());
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);

        var descriptorNode = SegmentationNode.GetFirstSegmentationPortOrRoot(node).GetDescriptorNodes(true)
            .FirstOrDefault(n => n.Analyse is { Method.IsClassification: true });
        this.webService = this.serviceName.WebService;
        // Init throws ArgumentNullException when no classification descriptor exists.
        this.webService!.DescriptorTreeNode = descriptorNode ?? throw new ArgumentNullException(nameof(descriptorNode));
    }

    public override void Perform(FunctionTreeNode node, Sample sample, RtFramesAndRefs? framesAndRefs, ISpatialObject? spatialObject)
    {
        var uri = new Uri((ipParameter.ValueStr.StartsWith("http")
                              ? this.ipParameter.ValueStr
                              : "http://" + this.ipParameter.ValueStr) + "/" +
                          this.pathParameter.ValueStr.TrimStart('/'));
        // The returned task is discarded, so Perform returns before the request completes and does
        // not observe exceptions from the post.
        _ = PublishObjectToWebService(this.usernameParameter.ValueStr, this.passwordParameter.ValueStr,
            webService.CreateJson(sample), uri);
    }

    /// <summary>
    /// Creates and disposes an HttpClient per call; the response is awaited and then dropped.
    /// </summary>
    public static async Task PublishObjectToWebService(string? restUsername, string? restPassword,
        string json, Uri uri)
    {
        using var httpClient = new HttpClient();
        if (!string.IsNullOrEmpty(restUsername) && !string.IsNullOrEmpty(restPassword))
        {
            // Basic credentials are the UTF-8 bytes of username:password encoded in Base64.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{restUsername}:{restPassword}")));
        }

        _ = await httpClient.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json"));

    }
}
