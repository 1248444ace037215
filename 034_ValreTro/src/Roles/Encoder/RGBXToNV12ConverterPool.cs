using System.Collections.Generic;
using Calrevel.IO.PCIe;

namespace ValreTro.Roles.Encoder
{
    /// <summary>
    /// The board's RGB/RGBA to NV12 converters, shared among sources: each Acquire hands out the
    /// least-used converter.
    /// </summary>
    public class RGBXToNV12ConverterPool
    {
        readonly List<RGBXToNV12Converter> converters = new List<RGBXToNV12Converter>();

        public RGBXToNV12ConverterPool(UbiPCIInterface pciInterface, int converterCount)
        {
            for (int i = 0; i < converterCount; i++)
            {
                converters.Add(new RGBXToNV12Converter(i, pciInterface));
            }
        }

        /// <summary>
        /// Returns the converter with the lowest use count (the first of equals), its count raised by
        /// uses; null when the pool is empty.
        /// </summary>
        public RGBXToNV12Converter Acquire(int uses)
        {
            lock (converters)
            {
                if (converters.Count == 0)
                    return null;

                converters.Sort();
                RGBXToNV12Converter converter = converters[0];
                for (int i = 0; i < uses; i++)
                {
                    converter.IncrementUseCount();
                }
                return converter;
            }
        }
    }
}
