// The start: plays NinjaTrader's part for the RecapSidecar add-on.
// Standard input, one line each: `start`, or an execution `account,instrument,action,quantity,price[,time]`
// (time `yyyy-MM-dd HH:mm:ss` in the platform's time zone, now when left out). End of input: Terminated.

using System;
using System.Globalization;
using NinjaTrader.Cbi;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.AddOns;

RecapSidecar addOn = null;
string line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0)
        continue;
    if (line == "start")
    {
        addOn = new RecapSidecar();
        addOn.SetState(State.SetDefaults);
        Console.WriteLine("Add-on: " + addOn.Name);
        addOn.SetState(State.Configure);
        addOn.SetState(State.Active);
        continue;
    }
    string[] f = line.Split(',');
    DateTime time = DateTime.Now;
    if (f.Length < 5 || f.Length > 6 ||
        !Enum.TryParse(f[2], out OrderAction action) || !Enum.IsDefined(action) ||
        !int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int quantity) ||
        !double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double price) ||
        (f.Length == 6 && !DateTime.TryParseExact(f[5], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out time)))
    {
        Console.WriteLine("Skipped, not start or account,instrument,action,quantity,price[,time]: " + line);
        continue;
    }
    Account account = Account.All.Find(a => a.DisplayName == f[0]);
    if (account == null)
        Account.Connect(account = new Account(f[0]));
    account.Fill(f[1], action, quantity, price, time);
}
if (addOn != null)
    addOn.SetState(State.Terminated);
