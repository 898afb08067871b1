/*
 * Defines the XML-serializable tree that carries records between callers and the store, along with
 * flat summary and change types. DBNode is the base: every node has a name and a list of child
 * nodes. Its subclasses mark a node as a record, a named group of links, a link to another record,
 * or a field with a value. Whole trees are written to and read from XML files through DBNode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Pritatro.CommonCPS.Server.EntityModel
{
    /// <summary>
    /// XmlSerializer must know each derived type in advance. Otherwise children of those types in
    /// ChildNodesList could not be written and read back as themselves.
    /// </summary>
    [XmlInclude(typeof(Record))]
    [XmlInclude(typeof(RefSet))]
    [XmlInclude(typeof(RefRecord))]
    [XmlInclude(typeof(Field))]
    [XmlInclude(typeof(DBField))]
    public class DBNode
    {
        public DBNode()
        {
            // Starting with an empty list lets callers add children without a null check.
            ChildNodesList = new List<DBNode>();
        }

        public DBNode(string name) : this()
        {
            Name = name;
        }

        public string Name { get; set; }

        public string ProductFamily { get; set; }

        public List<DBNode> ChildNodesList { get; set; }

        public static DBNode DeserializeFrom(string filePath)
        {
            using (var stream = File.OpenRead(filePath))
            {
                return (DBNode)new XmlSerializer(typeof(DBNode)).Deserialize(stream);
            }
        }

        public void Serialize(string filePath)
        {
            // Creates the target folder first so that writing to a new path does not fail.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            using (var stream = File.Create(filePath))
            {
                new XmlSerializer(typeof(DBNode)).Serialize(stream, this);
            }
        }
    }

    public class Record : DBNode
    {
        public string UUID { get; set; }
    }

    public class RefSet : DBNode
    {
    }

    public class RefRecord : DBNode
    {
        public string RefUUID { get; set; }
    }

    public class Field : DBNode
    {
    }

    public class DBField : Field
    {
        public string Value { get; set; }
    }

    public class RecordSummary
    {
        public string RecordType { get; set; }

        public string UUID { get; set; }
    }

    public class SetSummary
    {
        public string UUID { get; set; }

        public string Comments { get; set; }

        public DateTime LastModifiedDate { get; set; }

        public string RecordType { get; set; }
    }

    public class ConfigurationSummary
    {
        public string UUID { get; set; }

        public string Comments { get; set; }

        public DateTime LastModifiedDate { get; set; }
    }

    public enum RelationshipModifier
    {
        Created,
        Deleted
    }

    public class RelationshipMap
    {
        public RecordSummary Parent { get; set; }

        public RecordSummary Child { get; set; }

        public RelationshipModifier RelationshipChange { get; set; }
    }

    public class DBUpdate
    {
        public DBNode node;
    }

    public class ReferenceMap
    {
    }
}
