/*
 * Checks a six-character code against its own check character and reports the result as a numeric
 * error type, plus a message when an exception occurs. VerifCAB stops at the first failed check,
 * and it calls HasInvalidCharacters before the arithmetic so that only letters and digits reach
 * it. The last character must encode a weighted sum of the first five, taken modulo 34.
 */
using System;
using System.Globalization;
using Torvoza.Mobile.Application.EZCollector.Web;

namespace Torvoza.Mobile.Application.EZCollector.DataManagement
{
    sealed class SpecialAttributeValidators
    {
        public static bool VerifCAB(string CAB, out string strError, out int typeError)
        {
            // Both outputs are set first so that every path, including the exception path, leaves
            // them defined; zero means valid.
            strError = "";
            typeError = 0;
            try
            {
                // The letter checks and the checksum use the upper-case copy, so lower-case input
                // counts as upper case, but the length is checked on the original string.
                String UpperCAB = String.IsNullOrWhiteSpace(CAB) ? string.Empty : CAB.ToUpper(CultureInfo.InvariantCulture);
                if (String.IsNullOrWhiteSpace(CAB))
                {
                    typeError = 2;
                }
                else if (CAB.Length != 6)
                {
                    typeError = 1;
                }
                else if (UpperCAB.Contains("O")
                      || UpperCAB.Contains("I"))
                {
                    typeError = 3;
                }
                else if (HasInvalidCharacters(CAB))
                {
                    typeError = 69; //invalid CAB characters
                }
                else
                {
                    
                    int intTemp5 = 0;

                    switch (UpperCAB[4])
                    {
                        case 'J': intTemp5 = 179006624; break;
                        case 'K': intTemp5 = 333046875; break;
                        case 'L': intTemp5 = 495525376; break;
                        case 'M': intTemp5 = 666784157; break;
                        case 'N': intTemp5 = 847174368; break;
                        case 'P': intTemp5 = 1236800000; break;
                        case 'Q': intTemp5 = 1446784401; break;
                        case 'R': intTemp5 = 1667398432; break;
                        case 'S': intTemp5 = 1899040643; break;
                        case 'T': intTemp5 = 102119424; break;
                        case 'U': intTemp5 = 357053125; break;
                        case 'V': intTemp5 = 624270176; break;
                        case 'W': intTemp5 = 904209207; break;
                        case 'X': intTemp5 = 1197319168; break;
                        case 'Y': intTemp5 = 1504059449; break;
                        case 'Z': intTemp5 = 1824900000; break;
                        default: intTemp5 = (Convert.ToInt32(Math.Round(Math.Pow(Convert.ToDouble(Convert.ToInt32(UpperCAB[4])), 5))));
                            break;
                    }
                    // Characters one to four add their code point raised to their position. For
                    // "00000E": 48 + 2304 + 110592 + 5308416 + 254803968 = 260225328, and
                    // 260225328 % 34 = 4.
                    int intIndexCalcule = (Convert.ToInt32(UpperCAB[0])
                        + Convert.ToInt32(Math.Round(Math.Pow(Convert.ToDouble(Convert.ToInt32(UpperCAB[1])), 2)))
                        + Convert.ToInt32(Math.Round(Math.Pow(Convert.ToDouble(Convert.ToInt32(UpperCAB[2])), 3)))
                        + Convert.ToInt32(Math.Round(Math.Pow(Convert.ToDouble(Convert.ToInt32(UpperCAB[3])), 4)))
                        + intTemp5) % 34;

                    // The check character maps to 0..33: A-H to 0-7, J-N to 8-12, P-Z to 13-23 and
                    // 0-9 to 24-33. Any other character keeps -1 and never matches; in the
                    // example, 'E' gives 4, so the code passes.
                    int intTemp = Convert.ToInt32(UpperCAB[5]);
                    int intIndex = -1;
                    if (intTemp >= 65 && intTemp <= 72)
                        intIndex = intTemp - 65;
                    else if (intTemp >= 74 && intTemp <= 78)
                        intIndex = intTemp - 66;
                    else if (intTemp >= 80 && intTemp <= 90)
                        intIndex = intTemp - 67;
                    else if (intTemp >= 48 && intTemp <= 57)
                        intIndex = intTemp - 24;


                    if (intIndex != intIndexCalcule)
                    {
                        typeError = 4;
                    }
                    else
                    {
                        strError = string.Empty;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any conversion or arithmetic in the try block is reported as
                // type 69, and its message is kept.
                strError = ex.Message;
                typeError = 69; //invalid CAB characters
            }

            return typeError == 0;
        }


        static bool HasInvalidCharacters(string stringToTest)
        {
            foreach (char c in stringToTest.ToCharArray())
            {
                // Invalid, only letters and digits are allowed
                if (!Char.IsLetterOrDigit(c))
                    return true;
            }
            return false;
        }
    }
}
