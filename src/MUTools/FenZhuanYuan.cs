/*
 * Converts a fen amount string to yuan by integer division, so "250" gives "2".
 */
using System;
namespace MUTools
{
    public class FenZhuanYuan
    {
        public static String Yuan(String fen)
        {
            return Convert.ToString(int.Parse(fen) / 100);
        }
    }
}
