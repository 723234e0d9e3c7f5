/*
 * A serializable record of one browser cookie: name, value, domain, path, optional expiry and
 * secure flag. The constructor sets every member except Secure, which stays false until it is
 * assigned.
 */
using System;
using System.Runtime.Serialization;

namespace MelvoVia.DataModel.Wrapper
{
    /// <summary>
    /// A null Expiry is allowed by the nullable type. Path and Secure are virtual, so a subclass
    /// may override them.
    /// </summary>
    [DataContract]
    public class DomainCookie
    {
        public DomainCookie(string name, string value, string domain, string path, DateTime? expiry)
        {
            this.Domain = domain;
            this.Expiry = expiry;
            this.Name = name;
            this.Path = path;
            this.Value = value;
        }

        [DataMember]
        public string Domain
        {
            get;
            set;
        }

        [DataMember]
        public DateTime? Expiry
        {
            get;
            set;
        }

        [DataMember]
        public string Name
        {
            get;
            set;
        }

        [DataMember]
        public virtual string Path
        {
            get;
            set;
        }

        [DataMember]
        public virtual bool Secure
        {
            get;
            set;
        }
        [DataMember]
        public String Value
        {
            get;
            set;
        }

    }
}
