/*
 * Builds and parses network messages by reflection instead of per-type code. Fields picks each
 * writable public property ordered by metadata token, and Size gives each one's width from its
 * type. ToArray writes them after the id and a length placeholder, then fills in the length once
 * every byte is known. The reading constructor walks the same list from a given offset. A
 * subclass's wire layout is defined by the properties it declares, so adding, removing or
 * reordering one changes the format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Advanced.Message.Network
{
    // A network message: [id][length of the whole message][fields], its fields being the public properties in the
    // order they are declared; numbers high byte first, text as [length][ASCII].
    public abstract class NetworkMessageItem
    {
        /// <summary>
        /// A field, not a property, so Fields leaves it out and it is written only once, as the
        /// first byte.
        /// </summary>
        private readonly networkMessageId id;

        protected NetworkMessageItem(networkMessageId id)
        {
            this.id = id;
        }

        // A received message, its fields read after the first fieldsOffset bytes.
        protected NetworkMessageItem(MemoryStream message, int fieldsOffset)
        {
            byte[] bytes = message.ToArray();
            int index = fieldsOffset;
            foreach (PropertyInfo field in Fields())
            {
                ulong number = 0;
                for (int size = Size(field.PropertyType); size > 0; size--)
                {
                    // Builds the value high byte first: bytes 01 2C give 0x012C = 300; a message
                    // shorter than its fields makes bytes[index++] throw IndexOutOfRangeException.
                    number = number << 8 | bytes[index++];
                }

                // Enums need Enum.ToObject, because Convert.ChangeType cannot convert to an enum
                // type.
                field.SetValue(this, field.PropertyType.IsEnum ? Enum.ToObject(field.PropertyType, number) : Convert.ChangeType(number, field.PropertyType));
            }
        }

        public byte[] ToArray()
        {
            // The second byte holds 0 until the end, when it is overwritten with the length.
            List<byte> bytes = new List<byte> { (byte) id, 0 };
            foreach (PropertyInfo field in Fields())
            {
                if (field.PropertyType == typeof(string))
                {
                    // A null text is written as length 0 with no bytes after it.
                    byte[] text = Encoding.ASCII.GetBytes((string) field.GetValue(this) ?? "");
                    bytes.Add((byte) text.Length);
                    bytes.AddRange(text);
                    continue;
                }

                ulong number = Convert.ToUInt64(field.GetValue(this));
                for (int size = Size(field.PropertyType); size > 0; size--)
                {
                    // Shifts by 24, 16, 8 and 0 for a uint, so 0x00010001 gives 00 01 00 01.
                    bytes.Add((byte) (number >> (8 * (size - 1))));
                }
            }

            // The length counts the id and length bytes too; a message with no fields gives 2.
            bytes[1] = (byte) bytes.Count;
            return bytes.ToArray();
        }

        private IEnumerable<PropertyInfo> Fields()
        {
            // Read-only properties are left out of the format on both sides.
            return GetType().GetProperties().Where(property => property.CanWrite).OrderBy(property => property.MetadataToken);
        }

        private static int Size(Type type)
        {
            // Every other type, including byte, bool and enums, takes one byte.
            return type == typeof(uint) ? 4 : type == typeof(ushort) ? 2 : 1;
        }
    }
}
