/*
 * Pairs a list of PathElement steps with a Guid. Only Id and the XcPath string are serialized, and
 * setting XcPath reparses into Path, so Path is rebuilt from that string.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MelvoVia.DataModel.DocumentTree
{
    [DataContract]
    public class PathContainer
    {
        public PathContainer()
        {
            Id = Guid.NewGuid();
            Path = new List<PathElement>();
        }
        public PathContainer(string xpath)
        {
            var p = PathElement.ParseXcPath(xpath);
            Id = Guid.NewGuid();
            Path = p;
        }
        /// <summary>
        /// Stores the caller's list itself, so later changes to it show here.
        /// </summary>
        public PathContainer(List<PathElement> path)
        {
            Id = Guid.NewGuid();
            Path = path;
        }
        [DataMember]
        public Guid Id { get; set; }
        public List<PathElement> Path { get; set; }
        [DataMember]
        public string XcPath
        {
            // Recomputed from Path on every read.
            get { return PathElement.XcPath(Path); }
            set { Path = PathElement.ParseXcPath(value); }
        }

        public override string ToString()
        {
            return this.XcPath;
        }

        /// <summary>
        /// The copy keeps the same Id but gets a cloned path.
        /// </summary>
        public PathContainer Clone()
        {
            return new PathContainer() { Path = PathElement.Clone(Path), Id = Id };
        }

        public static List<PathContainer> Clone(List<PathContainer> paths)
        {
            var clones = new List<PathContainer>();
            foreach (var p in paths)
            {
                clones.Add(p.Clone());
            }
            return clones;
        }
    }
}
