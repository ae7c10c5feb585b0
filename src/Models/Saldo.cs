/*
 * Saldo mixes string fields with two decimal totals, TOTAL and TOTAL2, the only non-string
 * properties among these models; SaldoResponse wraps an array under the upper-case key SALDOS.
 */
using Newtonsoft.Json;

namespace REST_API.Models
{
    public class Saldo
    {
        public string status { get; set; }
        public string hora_abertura { get; set; }
        public decimal TOTAL2 { get; set; }
        public decimal TOTAL { get; set; }
        public string codguia { get; set; }
        public string guia { get; set; }
        public string pessoas { get; set; }
    }

    public class SaldoResponse
    {
        public Saldo[] SALDOS { get; set; }
    }
}
