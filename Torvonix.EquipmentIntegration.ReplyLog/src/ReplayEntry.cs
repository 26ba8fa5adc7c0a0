using System;
using System.Linq;
using Newtonsoft.Json;

namespace Torvonix.EquipmentIntegration.ReplyLog
{
    public class ReplayEntry
    {
        /// <summary>
        /// Gets or sets the content.
        /// </summary>
        /// <value>
        /// The content.
        /// </value>
        public string Content { get; set; }

        /// <summary>
        /// Gets or sets the comment.
        /// </summary>
        /// <value>
        /// The comment.
        /// </value>
        public string Comment { get; set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the id.
        /// </summary>
        /// <value>
        /// The id.
        /// </value>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the stream.
        /// </summary>
        /// <value>
        /// The stream.
        /// </value>
        public int Stream { get; set; }

        /// <summary>
        /// Gets or sets the function.
        /// </summary>
        /// <value>
        /// The function.
        /// </value>
        public int Function { get; set; }

        /// <summary>
        /// Gets or sets the date.
        /// </summary>
        /// <value>
        /// The date.
        /// </value>
        public DateTime Date { get; set; }

        /// <summary>
        /// Gets or sets the status.
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public MessageStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        public MessageDirection Direction { get; set; }
        
        /// <summary>
        /// Status keeps its default, Waiting, the first enum value.
        /// </summary>
        public ReplayEntry(string name, string comment = null)
        {
            this.Name = name;
            this.Comment = comment;
        }

        public ReplayEntry(string content, MessageDirection direction, string name)
        {
            this.Content = content;
            this.Direction = direction;
            this.Name = name;
            // Set explicitly, though it matches the default.
            this.Status = MessageStatus.Waiting;
        }

        public override string ToString()
        {
            return string.Format("{0} {1} S{2}F{3} [Status: {4}]"
                , this.Date
                , (Direction == MessageDirection.HostToEquipment) ? "-->" : "<--"
                , this.Stream
                , this.Function
                ,this.Status);
        }

        /// <summary>
        /// Layout is "&lt;first word of Name&gt;_P: &lt;Name&gt; * &lt;Comment&gt; &lt;newline&gt;
        /// &lt;Content&gt;". Throws if Name is null.
        /// </summary>
        public string GetCompleteMessage()
        {
            return string.Format("{0}_P: {1} * {2} {3} {4}"
                , Name.Split(new char[] { ' ' }).FirstOrDefault()
                , Name, Comment,Environment.NewLine
                , Content);
        }

        public string ToJson()
        {
            // Serializes every public property; Status and Direction are written as numbers.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
