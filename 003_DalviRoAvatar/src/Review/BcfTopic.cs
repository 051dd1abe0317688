/*
 * Holds the data for one topic to export and for each component it selects. BcfExport.Write turns
 * a topic's fields into its markup, viewpoint and optional snapshot. BcfComponent is also filled
 * by the importer.
 */
using System;
using System.Collections.Generic;

namespace DalviRo.Avatar.Review
{
    /// <summary>One BCF topic: a markup with its viewpoint.</summary>
    internal sealed class BcfTopic
    {
        /// <summary>
        /// Written unescaped, both as the topic folder name and as the Topic Guid attribute.
        /// </summary>
        public string Guid = "";
        /// <summary>
        /// Used as both the Viewpoints Guid and the VisualizationInfo Guid in the exported parts.
        /// </summary>
        public string ViewpointGuid = "";

        /// <summary>
        /// Written as the Title when Title is empty.
        /// </summary>
        public string Id = "";
        public string Title = "";
        public string Description = "";
        public string TopicType = "";
        public string TopicStatus = "";
        public string Priority = "";
        public string CreationDate = "";
        public string CreationAuthor = "";

        /// <summary>
        /// Exported only when it is greater than zero.
        /// </summary>
        public int Index;

        // Scene state
        public bool HasCamera;
        public double EyeX, EyeY, EyeZ;
        public double DirX, DirY, DirZ;
        public double UpX, UpY, UpZ;
        /// <summary>
        /// Clamped to the 45 to 60 range on export.
        /// </summary>
        public double FieldOfView = 55.0;

        public List<BcfComponent> Components = new List<BcfComponent>();
        /// <summary>
        /// Null or empty means neither a snapshot entry nor a Snapshot reference is written.
        /// </summary>
        public byte[] Snapshot;
    }

    /// <summary>One model component selected or marked up in a viewpoint.</summary>
    internal sealed class BcfComponent
    {
        /// <summary>
        /// The exporter skips a component whose IfcGuid is empty.
        /// </summary>
        public string IfcGuid = "";

        public string AuthoringToolId = "";
    }
}
