/*
 * Builds nested install-detection logic from XML. And, Or and Not hold child items chosen by
 * element name and combine their results through IValidationMethod.Validate.
 */
using System.Xml.Serialization;

namespace Telrevex.DataTypes
{
    public abstract class LogicType : IValidationMethod
    {
        public abstract bool Validate();

        /// <summary>
        /// Items that do not implement IValidationMethod are skipped by every combinator below.
        /// </summary>
        [XmlElement("And", typeof(AndType))]
        [XmlElement("FileExists", typeof(FileExistsValidation))]
        [XmlElement("Not", typeof(NotType))]
        [XmlElement("Or", typeof(OrType))]
        [XmlElement("Registry", typeof(RegistryValidation))]
        [XmlElement("AppFamilyName", typeof(AppFamilyNameValidation))]
        public object[] Items { get; set; }
    }

    public class AndType : LogicType
    {
        /// <summary>
        /// Stops at the first failing child. A null or empty list counts as true.
        /// </summary>
        public override bool Validate()
        {
            if (Items != null)
            {
                foreach (object item in Items)
                {
                    if (item is IValidationMethod validation && !validation.Validate())
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    public class OrType : LogicType
    {
        /// <summary>
        /// Stops at the first passing child. A null or empty list counts as false.
        /// </summary>
        public override bool Validate()
        {
            if (Items != null)
            {
                foreach (object item in Items)
                {
                    if (item is IValidationMethod validation && validation.Validate())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }

    public class NotType : LogicType
    {
        /// <summary>
        /// Negates only the first validation item and ignores any others. With no such item, it
        /// returns false rather than true.
        /// </summary>
        public override bool Validate()
        {
            if (Items != null)
            {
                foreach (object item in Items)
                {
                    if (item is IValidationMethod validation)
                    {
                        return !validation.Validate();
                    }
                }
            }
            return false;
        }
    }
}
