// Stand-in for the MongoDB server's query matcher: equality, $and/$or/$nor and the comparison operators
// ($eq $ne $gt $gte $lt $lte $in $nin $exists $not) on top-level and dotted fields.
using System;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    internal static class Filter
    {
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                bool matched;
                switch (element.Name)
                {
                    case "$and":
                        matched = element.Value.AsBsonArray.All(part => Matches(document, part.AsBsonDocument));
                        break;
                    case "$or":
                        matched = element.Value.AsBsonArray.Any(part => Matches(document, part.AsBsonDocument));
                        break;
                    case "$nor":
                        matched = !element.Value.AsBsonArray.Any(part => Matches(document, part.AsBsonDocument));
                        break;
                    default:
                        // Top-level names other than $and, $or and $nor, including server
                        // operators such as $expr, are looked up here as field paths.
                        matched = MatchesField(Lookup(document, element.Name), element.Value);
                        break;
                }
                if (!matched)
                {
                    return false;
                }
            }
            return true;
        }

        // null: the field is missing
        private static BsonValue Lookup(BsonDocument document, string path)
        {
            BsonValue current = document;
            foreach (string part in path.Split('.'))
            {
                // A dotted path stops when it meets an array and counts as missing, unlike the
                // MongoDB server, which looks the rest of the path up in each array element.
                if (!(current is BsonDocument parent) || !parent.TryGetValue(part, out current))
                {
                    return null;
                }
            }
            return current;
        }

        private static bool MatchesField(BsonValue value, BsonValue condition)
        {
            if (condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith("$"))
            {
                return operators.All(op => MatchesOperator(value, op.Name, op.Value));
            }
            return AreEqual(value, condition);
        }

        private static bool MatchesOperator(BsonValue value, string op, BsonValue operand)
        {
            switch (op)
            {
                case "$eq": return AreEqual(value, operand);
                case "$ne": return !AreEqual(value, operand);
                case "$gt": return Compares(value, operand, order => order > 0);
                case "$gte": return Compares(value, operand, order => order >= 0);
                case "$lt": return Compares(value, operand, order => order < 0);
                case "$lte": return Compares(value, operand, order => order <= 0);
                case "$in": return operand.AsBsonArray.Any(item => AreEqual(value, item));
                case "$nin": return !operand.AsBsonArray.Any(item => AreEqual(value, item));
                case "$exists": return (value != null) == operand.ToBoolean();
                case "$not": return !MatchesField(value, operand);
                default: throw new NotSupportedException("unknown operator " + op);
            }
        }

        private static bool AreEqual(BsonValue value, BsonValue operand)
        {
            if (operand.IsBsonNull)
            {
                return value == null || value.IsBsonNull;
            }
            return Compares(value, operand, order => order == 0);
        }

        // As the server does, an array field matches when one of its items does, and values of different
        // types (numbers aside) never compare.
        private static bool Compares(BsonValue value, BsonValue operand, Func<int, bool> test)
        {
            if (value == null)
            {
                return false;
            }
            if (value is BsonArray items && !(operand is BsonArray) && items.Any(item => Compares(item, operand, test)))
            {
                return true;
            }
            if (value.IsNumeric && operand.IsNumeric)
            {
                // Numbers of any types are compared as doubles, so large longs that differ can
                // compare equal, unlike the server, which compares 64-bit integers exactly.
                return test(value.ToDouble().CompareTo(operand.ToDouble()));
            }
            return value.BsonType == operand.BsonType && test(value.CompareTo(operand));
        }
    }
}
