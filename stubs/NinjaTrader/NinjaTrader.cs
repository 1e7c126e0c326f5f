// =============================================================================
// Stand-in for the NinjaTrader 8 platform (a host program, not rebuilt here)
// =============================================================================
// Holds only the platform types that src/RecapSidecar.cs calls, plus what the platform
// itself does for an add-on: move it to a State, connect an account, and fill an order
// on an account. In NinjaTrader the real platform takes its place.

using System;
using System.Collections.Generic;
using System.Threading;
using NinjaTrader.Cbi;

namespace NinjaTrader.Cbi
{
    public enum LogLevel { Information, Warning, Error }

    public enum OrderAction { Buy, BuyToCover, Sell, SellShort }

    public enum MarketPosition { Flat, Long, Short }

    public enum Operation { Add, Update, Remove }

    public class Instrument
    {
        public string FullName { get; set; }
    }

    public class Order
    {
        public OrderAction OrderAction { get; set; }
    }

    public class Execution
    {
        public Account Account { get; set; }
        public Order Order { get; set; }
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double Price { get; set; }
        public DateTime Time { get; set; }
        public string ExecutionId { get; set; }
        public string OrderId { get; set; }
    }

    public class Position
    {
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public MarketPosition MarketPosition { get; set; }
        public int Quantity { get; set; }
        public double AveragePrice { get; set; }
    }

    public class AccountStatusEventArgs : EventArgs
    {
        public Account Account { get; set; }
    }

    public class ExecutionEventArgs : EventArgs
    {
        public Execution Execution { get; set; }
        public Operation Operation { get; set; }
        public bool IsSod { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public Position Position { get; set; }
        public Operation Operation { get; set; }
    }

    public class Account
    {
        private static int nextId;

        public static readonly List<Account> All = new List<Account>();

        public static event EventHandler<AccountStatusEventArgs> AccountStatusUpdate;

        public event EventHandler<ExecutionEventArgs> ExecutionUpdate;
        public event EventHandler<PositionEventArgs> PositionUpdate;

        public Account(string displayName)
        {
            DisplayName = displayName;
            Executions = new List<Execution>();
            Positions = new List<Position>();
        }

        public string DisplayName { get; private set; }
        public List<Execution> Executions { get; private set; }
        public List<Position> Positions { get; private set; }

        // ---- host calls

        // The account joins All and is announced to whoever listens for status changes.
        public static void Connect(Account account)
        {
            lock (All)
                All.Add(account);
            var handler = AccountStatusUpdate;
            if (handler != null)
                handler(null, new AccountStatusEventArgs { Account = account });
        }

        // Records the execution, reports it, then moves that instrument's position.
        public Execution Fill(string instrument, OrderAction action, int quantity, double price, DateTime time)
        {
            bool buy = action == OrderAction.Buy || action == OrderAction.BuyToCover;
            int id = Interlocked.Increment(ref nextId);
            var exec = new Execution
            {
                Account = this,
                Order = new Order { OrderAction = action },
                Instrument = new Instrument { FullName = instrument },
                MarketPosition = buy ? MarketPosition.Long : MarketPosition.Short,
                Quantity = quantity,
                Price = price,
                Time = time,
                ExecutionId = "E" + id,
                OrderId = "O" + id
            };
            Executions.Add(exec);
            var execHandler = ExecutionUpdate;
            if (execHandler != null)
                execHandler(this, new ExecutionEventArgs { Execution = exec, Operation = Operation.Add });

            Position pos = Positions.Find(p => p.Instrument.FullName == instrument);
            int before = pos == null ? 0 : (pos.MarketPosition == MarketPosition.Short ? -pos.Quantity : pos.Quantity);
            int after = before + (buy ? quantity : -quantity);
            if (pos == null && after == 0)
                return exec;
            Operation op = pos == null ? Operation.Add : (after == 0 ? Operation.Remove : Operation.Update);
            if (pos == null)
            {
                pos = new Position { Account = this, Instrument = exec.Instrument };
                Positions.Add(pos);
            }
            // Opening or turning over takes the fill's price; adding weighs it in; reducing keeps it.
            if (before == 0 || (after != 0 && Math.Sign(after) != Math.Sign(before)))
                pos.AveragePrice = price;
            else if (Math.Abs(after) > Math.Abs(before))
                pos.AveragePrice = (pos.AveragePrice * Math.Abs(before) + price * quantity) / Math.Abs(after);
            pos.Quantity = Math.Abs(after);
            pos.MarketPosition = after > 0 ? MarketPosition.Long : (after < 0 ? MarketPosition.Short : MarketPosition.Flat);
            if (after == 0)
                Positions.Remove(pos);
            var posHandler = PositionUpdate;
            if (posHandler != null)
                posHandler(this, new PositionEventArgs { Position = pos, Operation = op });
            return exec;
        }
    }
}

namespace NinjaTrader.Core
{
    public static class Globals
    {
        public static readonly GeneralOptions GeneralOptions = new GeneralOptions();
    }

    public class GeneralOptions
    {
        // The platform's time zone; the machine's own unless the user picks another.
        public TimeZoneInfo TimeZoneInfo { get; set; } = TimeZoneInfo.Local;
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, Configure, Active, Terminated }

    public abstract class AddOnBase
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public State State { get; private set; }

        protected virtual void OnStateChange()
        {
        }

        // ---- host call: the platform moves the add-on to a state and tells it.
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }
    }

    public static class NinjaScript
    {
        public static void Log(string message, LogLevel level)
        {
            // This stub prints the level and message to the console, while NinjaTrader's
            // NinjaScript.Log writes the entry to the Log tab of its Control Center.
            Console.WriteLine(level + ": " + message);
        }
    }
}
