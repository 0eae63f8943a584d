using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RALRAVIK.Contracts;

namespace RALRAVIK.Cli;

/// <summary>The currency is *config*: code and symbol are read from the store's ConfigSet, falling back to
/// "INR" when nothing is configured. Nothing here is a hard ₹ literal.</summary>
public static class Money
{
    private static readonly NumberFormatInfo Indian = MakeIndian();
    // Common ISO-4217 display symbols — a lookup, not a contract; unknown codes display as-is.
    private static readonly Dictionary<string, string> Symbols = new(StringComparer.OrdinalIgnoreCase)
    { ["INR"]="₹", ["USD"]="$", ["EUR"]="€", ["GBP"]="£", ["JPY"]="¥", ["CNY"]="¥" };
    /// <summary>
    /// The invariant NumberFormatInfo is read-only and setting its properties throws, so the
    /// separators are set on a clone.
    /// </summary>
    private static NumberFormatInfo MakeIndian()
    { var n = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
      // Grouping sizes [3, 2] put three digits in the last group and two in each one before it, so
      // 102840.5 formats as "1,02,840.50".
      n.NumberGroupSeparator = ","; n.NumberDecimalSeparator = "."; n.NumberGroupSizes = [3, 2]; return n; }
    private static string? Explicit(ConfigSet? config, string key)
    { try { return config is not null && config.Has(key) && !string.IsNullOrWhiteSpace(config.Raw(key)) ? config.Raw(key).Trim() : null; }
      catch { return null; } }   // never throws: present-but-wrong treated as unset

    /// <summary>ISO-4217 code: currency_code/currency → code of a configured currency_symbol → "INR".</summary>
    public static string Code(ConfigSet? config)
    { string? c = Explicit(config, "currency_code") ?? Explicit(config, "currency");
      if (c is not null) return c;
      string? sym = Explicit(config, "currency_symbol");      // a symbol sets no code — back-map ₹↔INR
      // A symbol that matches no entry returns the symbol itself. A symbol shared by several
      // codes, like ¥, returns whichever entry the enumeration meets first.
      if (sym is not null) return Symbols.FirstOrDefault(kv => kv.Value == sym).Key ?? sym;
      string? d = null; try { d = config?.Raw("currency_code"); } catch { }
      // A blank or unreadable currency_code ends at "INR".
      return string.IsNullOrWhiteSpace(d) ? "INR" : d.Trim(); }

    /// <summary>Display symbol: configured currency_symbol → lookup by code → code itself.</summary>
    public static string Symbol(ConfigSet? config)
    { string? sym = Explicit(config, "currency_symbol");
      if (sym is not null) return sym;
      string code = Code(config);
      // An unknown code is shown as the code itself.
      return Symbols.TryGetValue(code, out string? s) ? s : code; }

    /// <summary>"₹1,02,840.50": Indian digit-grouping with the configured symbol. Boundary input: a non-finite
    /// amount is an app bug → the dash placeholder, deliberately NOT an Err — display code has no error surface.</summary>
    public static string Format(double amount, ConfigSet? config = null, int decimals = 2)
        => double.IsFinite(amount)
            ? (amount < 0 ? "-" : "") + Symbol(config) + Math.Abs(amount).ToString("N" + decimals, Indian)
            : "–";
}
