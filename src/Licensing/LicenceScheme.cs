using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Janus.Licensing
{
    /// <summary>
    /// A licence scheme: its generator, made from a mask and a multiplier, unmasks licence text.
    /// </summary>
    public class LicenceScheme
    {
        /// <summary>
        /// The scheme of the standard drivers.
        /// </summary>
        public static readonly LicenceScheme JANUS_STANDARD_DRIVERS = new LicenceScheme(0x4A414E55, 0x9E3779B9);

        private WellRNG512 _generator;

        public LicenceScheme(uint mask, uint multiplier)
        {
            _generator = new WellRNG512(mask, multiplier);
        }

        /// <summary>
        /// Gives the licence's numbered fields, or null when the text does not decode. The text is
        /// hex; each byte is XORed with the generator's output after init(0), giving
        /// "number=value" fields separated by ';'.
        /// </summary>
        public Dictionary<int, string> Decode(string text)
        {
            if (null == text || 0 == text.Length || 0 != text.Length % 2)
            {
                return null;
            }

            byte[] plain = new byte[text.Length / 2];
            lock (_generator)
            {
                _generator.init(0);
                for (int i = 0; i < plain.Length; i++)
                {
                    byte masked;
                    if (!byte.TryParse(text.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out masked))
                    {
                        return null;
                    }
                    plain[i] = (byte)(masked ^ _generator.rand());
                }
            }

            Dictionary<int, string> fields = new Dictionary<int, string>();
            foreach (string field in Encoding.ASCII.GetString(plain).Split(';'))
            {
                if (0 == field.Length)
                {
                    continue;
                }
                int equals = field.IndexOf('=');
                int? number = equals > 0 ? Janus.Utils.Int.ParseOrNull(field.Substring(0, equals)) : null;
                if (null == number)
                {
                    return null;
                }
                fields[number.Value] = field.Substring(equals + 1);
            }
            return fields.Count > 0 ? fields : null;
        }
    }
}
