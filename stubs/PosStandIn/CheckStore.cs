// STAND-IN for the restaurant POS (a back-office server that cannot be had) that pay at table
// fetches, locks and pays guest checks from. It serves the two interfaces ValnoLio's POS clients
// speak, OPI over HTTP (OpiServer.cs) and MobileManager over TCP (MobileManagerServer.cs), over
// the checks of a checks file, and is written from those clients' requests, not from any POS.
//
// This file holds the checks and the rules both interfaces share: a check is found by table, name
// or id, locked by one terminal at a time, paid in parts until nothing is due (a return raises
// what is due), given a loyalty discount once that a loyalty payment then books, and keeps the
// receipt lines of its payments.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace PosStandIn
{
    public class Check
    {
        public string Id, Table, Name, ReceiptNo, Currency, LockedBy, Ban, BanExpiryDate, BanIssuer;
        public int AmountDue, Bonus, LoyaltyAmount;
        public List<string> Lines = new List<string>();
        public List<string> Receipts = new List<string>();

        public string Label => string.IsNullOrEmpty(Name) ? "Table " + Table : Name;
    }

    public class CheckStore
    {
        private readonly List<Check> _checks;
        private readonly List<string> _cashiers;
        private readonly object _lock = new object();

        /// <summary>
        /// Loads the checks file: Check elements with Id, Table, Name, ReceiptNo, AmountDue,
        /// Currency and Bonus attributes and one Line element a print line, and the Id of each
        /// Cashier element, the staff who may log in.
        /// </summary>
        public CheckStore(string checksFile)
        {
            var root = XDocument.Load(checksFile).Root;
            _cashiers = root.Elements("Cashier").Select(x => (string)x.Attribute("Id")).ToList();
            _checks = root.Elements("Check").Select(x => new Check
            {
                Id = (string)x.Attribute("Id"),
                Table = (string)x.Attribute("Table"),
                Name = (string)x.Attribute("Name"),
                ReceiptNo = (string)x.Attribute("ReceiptNo"),
                AmountDue = (int?)x.Attribute("AmountDue") ?? 0,
                Currency = (string)x.Attribute("Currency"),
                Bonus = (int?)x.Attribute("Bonus") ?? 0,
                Lines = x.Elements("Line").Select(l => l.Value).ToList()
            }).ToList();
        }

        public static string Money(int minorUnits)
        {
            return (minorUnits / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public bool IsCashier(string id)
        {
            return _cashiers.Contains(id);
        }

        public Check Get(string id)
        {
            lock (_lock)
            {
                return _checks.FirstOrDefault(c => c.Id == id);
            }
        }

        /// <summary>
        /// The open checks (something due) of a table, or of all tables when none is given.
        /// </summary>
        public List<Check> ByTable(string table)
        {
            lock (_lock)
            {
                return _checks.Where(c => c.AmountDue != 0 && (string.IsNullOrEmpty(table) || c.Table == table)).ToList();
            }
        }

        /// <summary>
        /// The open checks that carry a guest name, in name order.
        /// </summary>
        public List<Check> ByName()
        {
            lock (_lock)
            {
                return _checks.Where(c => c.AmountDue != 0 && !string.IsNullOrEmpty(c.Name)).OrderBy(c => c.Name).ToList();
            }
        }

        public bool Lock(string id, string terminal)
        {
            lock (_lock)
            {
                var check = Get(id);
                if (check == null || (check.LockedBy != null && check.LockedBy != terminal))
                {
                    return false;
                }
                check.LockedBy = terminal;
                return true;
            }
        }

        public bool Unlock(string id, string terminal)
        {
            lock (_lock)
            {
                var check = Get(id);
                if (check == null || (check.LockedBy != null && check.LockedBy != terminal))
                {
                    return false;
                }
                check.LockedBy = null;
                return true;
            }
        }

        /// <summary>
        /// Takes a payment (or a return, which raises what is due by its size, whatever sign the
        /// till gives it) and keeps its receipt lines.
        /// A free sale books a check of its own amount first. Returns the refusal, or null.
        /// </summary>
        public string Pay(string id, string currency, int amount, bool isReturn, bool freeSale, IEnumerable<string> receipt)
        {
            lock (_lock)
            {
                var check = Get(id);
                if (check == null && freeSale)
                {
                    check = new Check { Id = id, Currency = currency, AmountDue = isReturn ? -amount : amount, Lines = { "Free sale" } };
                    _checks.Add(check);
                }
                if (check == null)
                {
                    return "No such check";
                }
                if (check.Currency != currency)
                {
                    return "Currency " + currency + " is not the check's";
                }
                if (check.AmountDue == 0)
                {
                    return "Check already paid";
                }
                check.AmountDue += isReturn ? Math.Abs(amount) : -amount;
                check.Receipts.AddRange(receipt);
                return null;
            }
        }

        /// <summary>
        /// A loyalty payment of a paid check: its loyalty card's bonus, booked once with its receipt
        /// lines; what is due stays. Returns the refusal, or null.
        /// </summary>
        public string PayLoyalty(string id, int amount, IEnumerable<string> receipt)
        {
            lock (_lock)
            {
                var check = Get(id);
                if (check?.Ban == null || check.LoyaltyAmount != amount)
                {
                    return "No loyalty amount of " + Money(amount) + " on the check";
                }
                check.LoyaltyAmount = 0;
                check.Receipts.AddRange(receipt);
                return null;
            }
        }

        /// <summary>
        /// A loyalty card (BAN) lowers the amount due by the check's bonus, once. Returns the new
        /// amount and the text shown to the guest, or null for an unknown check.
        /// </summary>
        public Tuple<int, string> ChangeAmount(string id, int originalAmount, string ban, string banExpiryDate, string issuer)
        {
            lock (_lock)
            {
                var check = Get(id);
                if (check == null)
                {
                    return null;
                }
                if (string.IsNullOrEmpty(ban) || check.Ban != null || check.Bonus == 0)
                {
                    return Tuple.Create(originalAmount, "NO DISCOUNT");
                }
                int newAmount = Math.Max(0, originalAmount - check.Bonus);
                check.Ban = ban;
                check.BanExpiryDate = banExpiryDate;
                check.BanIssuer = issuer;
                check.LoyaltyAmount = originalAmount - newAmount;
                check.AmountDue = newAmount;
                return Tuple.Create(newAmount, "DISCOUNT " + Money(check.LoyaltyAmount));
            }
        }

        /// <summary>
        /// The pre-check: the check's lines and what is due.
        /// </summary>
        public List<string> PreCheck(Check check)
        {
            lock (_lock)
            {
                return check.Lines.Concat(new[] { "Due " + Money(check.AmountDue) }).ToList();
            }
        }

        /// <summary>
        /// The receipt: the check's lines, the receipt lines of its payments and what is due.
        /// </summary>
        public List<string> Receipt(Check check)
        {
            lock (_lock)
            {
                return check.Lines.Concat(check.Receipts).Concat(new[] { "Due " + Money(check.AmountDue) }).ToList();
            }
        }
    }
}
