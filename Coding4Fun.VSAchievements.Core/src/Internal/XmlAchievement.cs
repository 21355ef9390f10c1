/*
 * Describes the XML layout of an embedded achievement manifest, a root Achievements element
 * holding Achievement elements with an id attribute and Title, Description, Category and ShortName
 * children, and turns each entry into an Achievement record.
 */
using System;
using System.Xml.Serialization;
using AchievementService.Contracts;

namespace Coding4Fun.VSAchievements.Core.Internal
{
    [XmlRoot("Achievements")]
    public class XmlAchievements
    {
        [XmlElement("Achievement")]
        public XmlAchievement[] Achievements { get; set; }
    }

    public class XmlAchievement
    {
        [XmlAttribute("id")]
        public Guid Id { get; set; }
        [XmlElement("Title")]
        public string Title { get; set; }
        [XmlElement("Description")]
        public string Description { get; set; }
        [XmlElement("Category")]
        public string Category { get; set; }
        [XmlElement("ShortName")]
        public string Name { get; set; }

        [XmlIgnore]
        string FriendlyName
        {
            get { return Title; }
        }

        [XmlIgnore]
        DateTime? EarnedTimestamp
        {
            get { return null; }
        }

        [XmlIgnore]
        bool IsEarned
        {
            get { return false; }
        }

        /// <summary>
        /// FriendlyName takes the Title and EarnedTimestamp is always null; the id attribute is not
        /// carried over into the result.
        /// </summary>
        public Achievement ConvertToAchievement()
        {
            return new Achievement
            {
                Category = Category, 
                Description = Description,
                EarnedTimestamp = EarnedTimestamp,
                FriendlyName = Title,
                Name = Name
            };
        }
    }
}
