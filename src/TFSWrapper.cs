/*
 * Wraps Team Foundation Server work item tracking behind a small string-based interface whose Guid
 * attributes give fixed identifiers, as used for COM interop. EnumProjects must run first: it
 * connects with an interactive credentials provider and stores the server address in
 * connectionUri, which every other method reuses to reconnect. Each call opens the project
 * collection, fetches the WorkItemStore and finds projects and work item types by exact name.
 * Results come back as newline-terminated lines, and failures come back as "####" plus a digit: 0
 * for unauthorized, 1 for service unavailable, 2 for network errors and 3 for anything else.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;


namespace jp.co.fentefen.slp
{
    [
    Guid("68D2D062-4EF8-4B8D-8460-452608B9141D"),
    ]
    public interface ITFSWrapper
    {
        /// <summary>
        /// Connects to the given server address, remembers it for later calls, and returns one
        /// project name per line or a "####"-coded error.
        /// </summary>
        string EnumProjects(string address);
        string EnumWorkItemTypes(string projectName);
        string EnumFields(string projectName, string workItemTypeName);
        /// <summary>
        /// Creates and saves one work item; returns an empty string on success or a "####"-coded
        /// error.
        /// </summary>
        string AddWorkItem(string projectName, string workItemTypeName, string title, string description, string attachFileName);
    }

    [
    Guid("9DC640FE-C017-4D8A-82DD-B6143DB4581A"),
    ]
    public class TFSWrapper : ITFSWrapper
    {
        /// <summary>
        /// Holds the normalized address saved by EnumProjects; the other methods read it and get
        /// null until EnumProjects has parsed an address.
        /// </summary>
        private string connectionUri { get; set; }

        public string EnumProjects(string address)
        {
            string retVal = "";
            try
            {
                Uri tfsUri = new Uri(address);
                // Saved before authentication, so a later failure still leaves this address for
                // the other methods.
                connectionUri = tfsUri.AbsoluteUri;
                // The UI credentials provider lets the user be prompted on this first connection;
                // the later methods pass no provider.
                TfsTeamProjectCollection projectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsUri, new UICredentialsProvider());
                projectCollection.EnsureAuthenticated();
                WorkItemStore wiStore = projectCollection.GetService<WorkItemStore>();
                if (wiStore == null)
                {
                    return ("####3TeamFoundationServer2010にアクセスできる環境ではありません");
                }
                else
                {
                    // An empty project list is reported as a code 3 error rather than as an empty
                    // success string.
                    if (wiStore.Projects.Count <= 0)
                    {
                        return ("####3有効なプロジェクトがありません");
                    }
                    else
                    {
                        foreach (Project project in wiStore.Projects)
                        {
                            // Two projects named A and B yield "A\nB\n", so callers split on
                            // newlines and ignore the trailing empty entry.
                            retVal += project.Name + "\n";
                        }
                        return (retVal);
                    }
                }
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException e)
            {
                return ("####0" + e.Message);
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServiceUnavailableException e)
            {
                return ("####1" + e.Message);
            }
            catch (System.Net.WebException e)
            {
                return ("####2" + e.Message);
            }
            catch (Exception e)
            {
                return ("####3" + e.Message);
            }
        }

        public string EnumWorkItemTypes(string projectName)
        {
            // Runs outside the try, so calling this before EnumProjects throws to the caller
            // instead of returning a coded string.
            Uri tfsUri = new Uri(connectionUri);
            try
            {
                TfsTeamProjectCollection projectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsUri);
                projectCollection.EnsureAuthenticated();
                WorkItemStore wiStore = projectCollection.GetService<WorkItemStore>();
                string retVal = "";
                foreach (Project project in wiStore.Projects)
                {
                    // Exact, case-sensitive match; an unknown project name gives an empty string
                    // with no error code.
                    if (project.Name == projectName)
                    {
                        foreach (WorkItemType wiType in project.WorkItemTypes)
                        {
                            retVal += string.Format("{0}\n", wiType.Name);
                        }
                    }
                }

                return (retVal);
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException e)
            {
                return ("####0" + e.Message);
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServiceUnavailableException e)
            {
                return ("####1" + e.Message);
            }
            catch (System.Net.WebException e)
            {
                return ("####2" + e.Message);
            }
            catch (Exception e)
            {
                return ("####3" + e.Message);
            }
        }
        public string EnumFields(string projectName, string workItemTypeName)
        {
            // As in EnumWorkItemTypes, a null stored address throws here rather than being caught.
            Uri tfsUri = new Uri(connectionUri);
            try
            {
                TfsTeamProjectCollection projectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsUri);
                projectCollection.EnsureAuthenticated();
                WorkItemStore wiStore = projectCollection.GetService<WorkItemStore>();
                string retVal = "";
                foreach (Project project in wiStore.Projects)
                {
                    if (project.Name == projectName)
                    {
                        foreach (WorkItemType wiType in project.WorkItemTypes)
                        {
                            if (wiType.Name == workItemTypeName)
                            {
                                foreach (FieldDefinition field in wiType.FieldDefinitions)
                                {
                                    // Each line is the field's numeric id, a space, then its name,
                                    // so a field with id 10 named Foo gives "10 Foo\n".
                                    retVal += string.Format("{0} {1}\n", field.Id, field.Name);
                                }
                            }
                        }
                    }
                }

                // Returns an empty string when the project or work item type is not found, with no
                // error prefix.
                return (retVal);
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException e)
            {
                return ("####0" + e.Message);
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServiceUnavailableException e)
            {
                return ("####1" + e.Message);
            }
            catch (System.Net.WebException e)
            {
                return ("####2" + e.Message);
            }
            catch (Exception e)
            {
                return ("####3" + e.Message);
            }
        }
        public string AddWorkItem(
            string projectName, 
            string workItemTypeName, 
            string title, 
            string description,
            string attachFileName
        )
        {
            // Needs EnumProjects to have stored the address first, otherwise this throws outside
            // the try.
            Uri tfsUri = new Uri(connectionUri);
            try
            {
                TfsTeamProjectCollection projectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(tfsUri);
                projectCollection.EnsureAuthenticated();
                WorkItemStore wiStore = projectCollection.GetService<WorkItemStore>();
                foreach (Project project in wiStore.Projects)
                {
                    if (project.Name == projectName)
                    {
                        foreach (WorkItemType wiType in project.WorkItemTypes)
                        {
                            if (wiType.Name == workItemTypeName)
                            {
                                // Only the first project and type whose names match are used,
                                // because the method returns right after saving.
                                WorkItem workItem = new WorkItem(wiType);
                                workItem.Title = title;
                                workItem.Description = description;
                                // A null or empty file name skips the attachment; any other value
                                // is passed to Attachment as a file path.
                                if (attachFileName != null && attachFileName.Length > 0)
                                {
                                    workItem.Attachments.Add(new Attachment(attachFileName));
                                }
                                // Exceptions from Save fall to the handlers below and come back as
                                // coded strings.
                                workItem.Save();
                                // An empty string marks success, which a caller can tell apart
                                // from any "####" error.
                                return("");
                            }
                        }
                    }
                }
                // Reached only when no project and type pair matched the given names.
                return ("####3該当プロジェクト、ワークアイテムタイプが見つかりません");
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServerUnauthorizedException e)
            {
                return ("####0" + e.Message);
            }
            catch (Microsoft.TeamFoundation.TeamFoundationServiceUnavailableException e)
            {
                return ("####1" + e.Message);
            }
            catch (System.Net.WebException e)
            {
                return ("####2" + e.Message);
            }
            catch (Exception e)
            {
                return ("####3" + e.Message);
            }
        }
    }

}
