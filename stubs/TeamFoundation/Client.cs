// Stand-in for the Team Foundation client assemblies: a project collection reached over HTTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    /// <summary>Stands in for the sign-in dialog: what a user would type there comes from TFS_USER and TFS_PASSWORD.</summary>
    public class UICredentialsProvider
    {
        public NetworkCredential GetCredentials()
        {
            return new NetworkCredential(Environment.GetEnvironmentVariable("TFS_USER"), Environment.GetEnvironmentVariable("TFS_PASSWORD"));
        }
    }

    public static class TfsTeamProjectCollectionFactory
    {
        // One collection per address, handed out again, so a sign-in serves later calls without a provider.
        private static readonly Dictionary<Uri, TfsTeamProjectCollection> collections = new Dictionary<Uri, TfsTeamProjectCollection>();

        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri)
        {
            return GetTeamProjectCollection(uri, null);
        }

        public static TfsTeamProjectCollection GetTeamProjectCollection(Uri uri, UICredentialsProvider credentialsProvider)
        {
            lock (collections)
            {
                if (!collections.TryGetValue(uri, out TfsTeamProjectCollection collection))
                {
                    collections[uri] = collection = new TfsTeamProjectCollection(uri);
                }
                if (credentialsProvider != null)
                {
                    collection.Credentials = credentialsProvider.GetCredentials();
                }
                return collection;
            }
        }
    }

    public class TfsTeamProjectCollection
    {
        private readonly Uri uri;
        private XDocument document;
        internal NetworkCredential Credentials { get; set; }

        internal TfsTeamProjectCollection(Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>Signs in by reading the collection: its projects, work item types and fields.</summary>
        public void EnsureAuthenticated()
        {
            document = XDocument.Parse(Send(null));
        }

        public T GetService<T>() where T : class
        {
            return new WorkItemStore(this, document) as T;
        }

        /// <summary>GETs the collection, or POSTs the body to it; an HTTP error status becomes the matching exception.</summary>
        internal string Send(string body)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (Credentials != null)
                {
                    client.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Credentials.UserName + ":" + Credentials.Password));
                }
                try
                {
                    return body == null ? client.DownloadString(uri) : client.UploadString(uri, body);
                }
                catch (WebException e) when (e.Response is HttpWebResponse response)
                {
                    string message = new StreamReader(response.GetResponseStream(), Encoding.UTF8).ReadToEnd();
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.Unauthorized:
                            throw new TeamFoundationServerUnauthorizedException(message);
                        case HttpStatusCode.ServiceUnavailable:
                            throw new TeamFoundationServiceUnavailableException(message);
                        default:
                            throw new Exception(message);
                    }
                }
            }
        }
    }
}
