// Stand-in for the Team Foundation client assemblies: the work item store of a collection read from its server.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        public List<Project> Projects { get; }

        internal WorkItemStore(TfsTeamProjectCollection collection, XDocument document)
        {
            Projects = document.Root.Elements("project").Select(project => new Project(collection, project)).ToList();
        }
    }

    public class Project
    {
        internal TfsTeamProjectCollection Collection { get; }
        public string Name { get; }
        public List<WorkItemType> WorkItemTypes { get; }

        internal Project(TfsTeamProjectCollection collection, XElement project)
        {
            Collection = collection;
            Name = (string)project.Attribute("name");
            WorkItemTypes = project.Elements("workItemType").Select(type => new WorkItemType(this, type)).ToList();
        }
    }

    public class WorkItemType
    {
        internal Project Project { get; }
        public string Name { get; }
        public List<FieldDefinition> FieldDefinitions { get; }

        internal WorkItemType(Project project, XElement type)
        {
            Project = project;
            Name = (string)type.Attribute("name");
            FieldDefinitions = type.Elements("field").Select(field => new FieldDefinition((int)field.Attribute("id"), (string)field.Attribute("name"))).ToList();
        }
    }

    public class FieldDefinition
    {
        public int Id { get; }
        public string Name { get; }

        internal FieldDefinition(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    public class Attachment
    {
        internal string Path { get; }

        public Attachment(string path)
        {
            Path = path;
        }
    }

    public class WorkItem
    {
        private readonly WorkItemType type;
        public string Title { get; set; }
        public string Description { get; set; }
        public List<Attachment> Attachments { get; } = new List<Attachment>();

        public WorkItem(WorkItemType type)
        {
            this.type = type;
        }

        /// <summary>Reads each attachment file and sends the item with the files' names and contents to the server.</summary>
        public void Save()
        {
            // Nothing here checks the item's fields before sending, unlike the Team Foundation
            // client, whose Save throws a validation exception for an invalid item; here an empty
            // title is refused only by the server's 400 answer.
            XElement item = new XElement("workItem",
                new XElement("project", type.Project.Name),
                new XElement("type", type.Name),
                new XElement("title", Title),
                new XElement("description", Description),
                Attachments.Select(attachment => new XElement("attachment",
                    new XAttribute("name", Path.GetFileName(attachment.Path)),
                    System.Convert.ToBase64String(File.ReadAllBytes(attachment.Path)))));
            type.Project.Collection.Send(item.ToString());
        }
    }
}
