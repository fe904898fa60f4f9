// Stand-in for the third-party arbitrary-precision integer class used by the signing helpers
// (global namespace, radix constructors, modPow, ToHexString). It hands on to System.Numerics.
using System;
using System.Globalization;
using Numeric = System.Numerics.BigInteger;

/// <summary>
/// An unsigned big integer read from digits in base 10 or 16, or from big-endian bytes.
/// </summary>
public class BigInteger
{
    private readonly Numeric _value;

    private BigInteger(Numeric value)
    {
        _value = value;
    }

    /// <summary>
    /// Parses digits in radix 10 or 16; any other character throws FormatException.
    /// </summary>
    public BigInteger(string value, int radix)
    {
        if (radix == 16)
        {
            _value = Numeric.Parse("0" + value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
        }
        else if (radix == 10)
        {
            _value = Numeric.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
        }
        else
        {
            throw new ArgumentException("Unsupported radix " + radix);
        }
    }

    /// <summary>
    /// Reads big-endian unsigned bytes.
    /// </summary>
    public BigInteger(byte[] bigEndian)
    {
        var little = new byte[bigEndian.Length + 1];
        for (int i = 0; i < bigEndian.Length; i++)
        {
            little[i] = bigEndian[bigEndian.Length - 1 - i];
        }
        _value = new Numeric(little);
    }

    public BigInteger modPow(BigInteger exp, BigInteger mod)
    {
        return new BigInteger(Numeric.ModPow(_value, exp._value, mod._value));
    }

    /// <summary>
    /// Upper-case hexadecimal digits without leading zeros.
    /// </summary>
    public string ToHexString()
    {
        string hex = _value.ToString("X", CultureInfo.InvariantCulture).TrimStart('0');
        return hex.Length == 0 ? "0" : hex;
    }
}
