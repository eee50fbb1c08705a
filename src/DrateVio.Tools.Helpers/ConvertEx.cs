/*
 * Extension turning any object into an int through Convert.ToInt32, where null gives zero.
 */
using System;

namespace DrateVio.Tools.Helpers
{
    /// <summary>Conversões usadas pelos serviços.</summary>
    public static class ConvertEx
    {
        public static int ToInt(this object pValor)
        {
            return Convert.ToInt32(pValor);
        }
    }
}
