/*
 * Holds a menu entry's id and text for JSON; the callback is excluded.
 */
namespace MelvoVia.Wpf
{
    using Newtonsoft.Json;
    using System;

    public class MenuItem
    {
        public string id { get; set; }
        public string text { get; set; }
        [JsonIgnore]
        public Action callBack;
    }
}
