// Stand-in for the framework's OCL and EAL services (Eco.Ocl): a small interpreter for the expressions the
// server and its models use: navigation, allInstances, oclSingleton, collection operations, comparisons,
// and/or/not, literals, variables, DateTime.Now, SqlLikeCaseInsensitive, EAL ':=', ';', method calls and
// Class.Create. OCL-PS is evaluated the same way over the objects the space has loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Eco.Exceptions;
using Eco.ObjectImplementation;
using Eco.ObjectRepresentation;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Ocl.Impl
{
    public class OclInterpreter
    {
        private readonly Eco.Handles.DefaultEcoSpace _space;
        private readonly Func<string, IVariable> _variable;
        private readonly string _text;
        private readonly List<string> _tokens;
        private int _pos;
        private readonly Dictionary<string, object> _locals = new Dictionary<string, object>();

        private OclInterpreter(Eco.Handles.DefaultEcoSpace space, string text, Func<string, IVariable> variable)
        {
            _space = space;
            _text = text;
            _variable = variable;
            _tokens = Tokenize(text);
        }

        /// <summary>Evaluates an OCL expression, or an EAL sequence of expressions separated by ';', with self and variables.</summary>
        public static object Evaluate(Eco.Handles.DefaultEcoSpace space, string text, object self, Func<string, IVariable> variable)
        {
            var i = new OclInterpreter(space, text, variable);
            try
            {
                if (self != null) i._locals["self"] = self;
                object res = null;
                do
                {
                    if (i.Peek() == null) break;
                    res = i.ParseExpression(true);
                } while (i.Accept(";"));
                if (i.Peek() != null) throw new Exception("Unexpected '" + i.Peek() + "'");
                return res;
            }
            catch (EcoOclErrorException) { throw; }
            catch (Exception e) { throw new EcoOclErrorException("Error in expression: " + e.Message, text); }
        }

        private static readonly Regex TokenRx = new Regex(@"\s*(?:(?<t>'(?:[^']|'')*'|\d+\.\d+|\d+|[A-Za-z_][A-Za-z_0-9]*|->|:=|<>|<=|>=|[-+*/=<>.,()|;:\[\]{}#@!])|(?<bad>\S))", RegexOptions.Compiled);

        private static List<string> Tokenize(string text)
        {
            var res = new List<string>();
            foreach (Match m in TokenRx.Matches(text ?? ""))
            {
                if (m.Groups["bad"].Success) throw new EcoOclErrorException("Unexpected character " + m.Groups["bad"].Value, text);
                if (m.Groups["t"].Success) res.Add(m.Groups["t"].Value);
            }
            return res;
        }

        private string Peek(int ahead = 0) => _pos + ahead < _tokens.Count ? _tokens[_pos + ahead] : null;
        private string Next() => _tokens[_pos++];
        private bool Accept(string t) { if (string.Equals(Peek(), t, StringComparison.OrdinalIgnoreCase)) { _pos++; return true; } return false; }
        private void Expect(string t) { if (!Accept(t)) throw new Exception("Expected '" + t + "' at '" + Peek() + "'"); }

        // ---------------------------------------------------------------- parsing and evaluating together
        // Each Parse method evaluates as it parses; 'eval' false parses without evaluating (the unused
        // branch of if, and the body of an iterator that is parsed once and run per element from its text
        // position).

        private object ParseExpression(bool eval)
        {
            int start = _pos;
            var left = ParseOr(eval, out var target);
            if (Accept(":="))
            {
                var value = ParseOr(eval, out _);
                if (eval) Assign(target, value);
                return value;
            }
            return left;
        }

        private object ParseOr(bool eval, out AssignTarget target)
        {
            var left = ParseAnd(eval, out target);
            // or, xor and implies share one precedence level here and group left to right, so 'a
            // implies b or c' reads as '(a implies b) or c'. The OCL standard ranks implies below
            // or and xor, which reads it as 'a implies (b or c)'.
            while (Peek() is string t && (t.Equals("or", StringComparison.OrdinalIgnoreCase) || t.Equals("xor", StringComparison.OrdinalIgnoreCase) || t.Equals("implies", StringComparison.OrdinalIgnoreCase)))
            {
                Next();
                // The right operand is always evaluated, so an error there still throws when the
                // left side is already true. The OCL standard gives true for 'true or x' even
                // where x is invalid.
                var right = ParseAnd(eval, out _);
                if (eval)
                {
                    var a = AsBool(left); var b = AsBool(right);
                    left = t.ToLower() == "or" ? a || b : t.ToLower() == "xor" ? a ^ b : !a || b;
                }
                target = null;
            }
            return left;
        }

        private object ParseAnd(bool eval, out AssignTarget target)
        {
            var left = ParseNot(eval, out target);
            while (Accept("and"))
            {
                // Both operands are always evaluated, so an error on the right still throws when
                // the left side is false. The OCL standard gives false for 'false and x' even
                // where x is invalid.
                var right = ParseNot(eval, out _);
                if (eval) left = AsBool(left) && AsBool(right);
                target = null;
            }
            return left;
        }

        private object ParseNot(bool eval, out AssignTarget target)
        {
            if (Accept("not"))
            {
                var v = ParseNot(eval, out _);
                target = null;
                return eval ? !AsBool(v) : null;
            }
            return ParseComparison(eval, out target);
        }

        private object ParseComparison(bool eval, out AssignTarget target)
        {
            var left = ParseAdditive(eval, out target);
            // All six comparison operators share one precedence level here. The OCL standard ranks
            // <, >, <= and >= above = and <>.
            while (Peek() is string op && (op == "=" || op == "<>" || op == "<" || op == ">" || op == "<=" || op == ">="))
            {
                Next();
                var right = ParseAdditive(eval, out _);
                if (eval) left = Compare(left, right, op);
                target = null;
            }
            return left;
        }

        private object ParseAdditive(bool eval, out AssignTarget target)
        {
            var left = ParseMultiplicative(eval, out target);
            while (Peek() == "+" || Peek() == "-")
            {
                var op = Next();
                var right = ParseMultiplicative(eval, out _);
                if (eval) left = Arithmetic(left, right, op);
                target = null;
            }
            return left;
        }

        private object ParseMultiplicative(bool eval, out AssignTarget target)
        {
            var left = ParseUnary(eval, out target);
            while (Peek() is string op && (op == "*" || op == "/" || op.Equals("div", StringComparison.OrdinalIgnoreCase) || op.Equals("mod", StringComparison.OrdinalIgnoreCase)))
            {
                Next();
                var right = ParseUnary(eval, out _);
                if (eval) left = Arithmetic(left, right, op.ToLower());
                target = null;
            }
            return left;
        }

        private object ParseUnary(bool eval, out AssignTarget target)
        {
            if (Accept("-"))
            {
                var v = ParseUnary(eval, out _);
                target = null;
                return eval ? Arithmetic(0, v, "-") : null;
            }
            return ParsePostfix(eval, out target);
        }

        private object ParsePostfix(bool eval, out AssignTarget target)
        {
            var value = ParsePrimary(eval, out target);
            while (true)
            {
                if (Accept("."))
                {
                    var name = Next();
                    if (Peek() == "(")
                    {
                        var args = ParseArguments(eval);
                        value = eval ? CallMethod(value, name, args) : null;
                        target = null;
                    }
                    else if (name.Equals("isNull", StringComparison.OrdinalIgnoreCase) || name.Equals("notNull", StringComparison.OrdinalIgnoreCase))
                    {
                        value = eval ? CallMethod(value, name, new List<object>()) : null;
                        target = null;
                    }
                    else
                    {
                        var owner = value;
                        value = eval ? Navigate(owner, name) : null;
                        target = new AssignTarget { Owner = owner, Member = name };
                    }
                }
                else if (Accept("->"))
                {
                    var name = Next();
                    value = ParseCollectionOperation(eval, value, name);
                    target = null;
                }
                else if (Peek() == "[" )
                {
                    Next();
                    var index = ParseExpression(eval);
                    Expect("]");
                    value = eval ? AsList(value).ElementAtOrDefault(Convert.ToInt32(index)) : null;
                    target = null;
                }
                else return value;
            }
        }

        private List<object> ParseArguments(bool eval)
        {
            var res = new List<object>();
            Expect("(");
            if (!Accept(")"))
            {
                do res.Add(ParseExpression(eval)); while (Accept(","));
                Expect(")");
            }
            return res;
        }

        private object ParsePrimary(bool eval, out AssignTarget target)
        {
            target = null;
            var t = Next() ?? throw new Exception("Unexpected end of expression");
            if (t == "(")
            {
                var v = ParseExpression(eval);
                Expect(")");
                return v;
            }
            if (t.StartsWith("'")) return t.Substring(1, t.Length - 2).Replace("''", "'");
            if (char.IsDigit(t[0])) return t.Contains('.') ? (object)double.Parse(t, CultureInfo.InvariantCulture) : int.Parse(t, CultureInfo.InvariantCulture);
            switch (t.ToLowerInvariant())
            {
                case "true": return true;
                case "false": return false;
                case "null":
                case "nil": return null;
                case "if": return ParseIf(eval);
                case "let": return ParseLet(eval);
            }
            if (t.Equals("DateTime", StringComparison.OrdinalIgnoreCase) && Peek() == ".")
            {
                Next();
                var m = Next();
                if (m.Equals("Now", StringComparison.OrdinalIgnoreCase)) return DateTime.Now;
                if (m.Equals("Today", StringComparison.OrdinalIgnoreCase)) return DateTime.Today;
                throw new Exception("Unknown DateTime member " + m);
            }
            if (_locals.ContainsKey(t))
            {
                target = new AssignTarget { Local = t };
                return _locals[t];
            }
            var variable = _variable?.Invoke(t);
            if (variable != null)
            {
                target = new AssignTarget { Variable = variable };
                return variable.Element?.AsObject;
            }
            var cls = (_space?.TypeSystem?.GetClassifierByName(t)) as EcoClass;
            if (cls != null && Peek() == ".")
            {
                var op = Peek(1);
                if (op.Equals("allInstances", StringComparison.OrdinalIgnoreCase) || op.Equals("oclSingleton", StringComparison.OrdinalIgnoreCase) || op.Equals("Create", StringComparison.OrdinalIgnoreCase))
                {
                    Next(); Next();
                    if (Peek() == "(") { Expect("("); Expect(")"); }
                    if (!eval) return null;
                    if (op.Equals("Create", StringComparison.OrdinalIgnoreCase)) return _space.CreateObject(cls);
                    var all = _space.AllObjects.Where(o => o.EcoClass?.ConformsTo(cls) == true).Cast<object>().ToList();
                    if (op.Equals("allInstances", StringComparison.OrdinalIgnoreCase)) return all;
                    if (all.Count > 1) throw new Exception("More than one " + cls.Name + " for oclSingleton");
                    return all.FirstOrDefault();
                }
            }
            if (cls != null) return cls;
            if (Peek() == "(")
            {
                var args = ParseArguments(eval);
                return eval ? CallMethod(_locals.TryGetValue("self", out var owner) ? owner : null, t, args) : null;
            }
            if (!eval) return null;
            if (_locals.TryGetValue("self", out var self) && self != null)
            {
                target = new AssignTarget { Owner = self, Member = t };
                return Navigate(self, t);
            }
            throw new Exception("Unknown name '" + t + "'");
        }

        private object ParseIf(bool eval)
        {
            var cond = ParseExpression(eval);
            Expect("then");
            var c = eval && AsBool(cond);
            var a = ParseExpression(eval && c);
            object b = null;
            if (Accept("else")) b = ParseExpression(eval && !c);
            Expect("endif");
            return c ? a : b;
        }

        private object ParseLet(bool eval)
        {
            var name = Next();
            if (Accept(":")) Next();
            Expect("=");
            var v = ParseExpression(eval);
            Expect("in");
            var had = _locals.TryGetValue(name, out var old);
            _locals[name] = v;
            var res = ParseExpression(eval);
            if (had) _locals[name] = old; else _locals.Remove(name);
            return res;
        }

        private object ParseCollectionOperation(bool eval, object source, string op)
        {
            var lop = op.ToLowerInvariant();
            var iterators = new HashSet<string> { "select", "reject", "collect", "forall", "exists", "orderby", "orderdescending", "any", "sortedby", "groupby" };
            if (iterators.Contains(lop))
            {
                Expect("(");
                string var = null;
                if (Peek(1) == "|") { var = Next(); Next(); }
                else if (Peek(1) == ":" && Peek(3) == "|") { var = Next(); Next(); Next(); Next(); }
                int bodyStart = _pos;
                var list = eval ? AsList(source) : new List<object>();
                var results = new List<(object item, object value)>();
                if (list.Count == 0 || !eval)
                {
                    ParseExpression(false);
                }
                foreach (var item in list)
                {
                    _pos = bodyStart;
                    var key = var ?? "self";
                    var had = _locals.TryGetValue(key, out var old);
                    _locals[key] = item;
                    results.Add((item, ParseExpression(true)));
                    if (had) _locals[key] = old; else _locals.Remove(key);
                }
                Expect(")");
                if (!eval) return null;
                switch (lop)
                {
                    case "select": return results.Where(r => AsBool(r.value)).Select(r => r.item).ToList();
                    case "reject": return results.Where(r => !AsBool(r.value)).Select(r => r.item).ToList();
                    case "collect": return results.SelectMany(r => r.value is IEnumerable e && !(r.value is string) ? e.Cast<object>() : new[] { r.value }).ToList();
                    case "forall": return results.All(r => AsBool(r.value));
                    case "exists": return results.Any(r => AsBool(r.value));
                    case "any": return results.FirstOrDefault(r => AsBool(r.value)).item;
                    case "orderby":
                    case "sortedby": return results.OrderBy(r => r.value, Comparer<object>.Create(CompareValues)).Select(r => r.item).ToList();
                    case "orderdescending": return results.OrderByDescending(r => r.value, Comparer<object>.Create(CompareValues)).Select(r => r.item).ToList();
                    default: throw new Exception("Unknown operation " + op);
                }
            }
            var args = Peek() == "(" ? ParseArguments(eval) : new List<object>();
            if (!eval) return null;
            var l = AsList(source);
            switch (lop)
            {
                case "first": return l.FirstOrDefault();
                case "last": return l.LastOrDefault();
                case "size":
                case "count": return l.Count;
                case "isempty": return l.Count == 0;
                case "notempty": return l.Count > 0;
                case "includes": return l.Any(x => ValuesEqual(x, args[0]));
                case "excludes": return !l.Any(x => ValuesEqual(x, args[0]));
                case "sum": return l.Aggregate((object)0, (a, b) => Arithmetic(a, b, "+"));
                case "asset": return l.Distinct().ToList();
                case "assequence":
                case "asbag": return l;
                case "union": return l.Concat(AsList(args[0])).Distinct().ToList();
                case "including": return l.Concat(new[] { args[0] }).ToList();
                case "excluding": return l.Where(x => !ValuesEqual(x, args[0])).ToList();
                case "at": return l.ElementAtOrDefault(Convert.ToInt32(args[0]) - 1);
                case "subsequence": return l.Skip(Convert.ToInt32(args[0]) - 1).Take(Convert.ToInt32(args[1]) - Convert.ToInt32(args[0]) + 1).ToList();
                case "isnull": return source == null;
                case "notnull": return source != null;
                default: throw new Exception("Unknown operation " + op);
            }
        }

        // ---------------------------------------------------------------- values

        private class AssignTarget
        {
            public object Owner;
            public string Member;
            public string Local;
            public IVariable Variable;
        }

        private void Assign(AssignTarget target, object value)
        {
            if (target == null) throw new Exception("Cannot assign to this expression");
            if (target.Variable != null) { target.Variable.Element.AsObject = value; return; }
            if (target.Local != null) { _locals[target.Local] = value; return; }
            if (target.Owner is EcoObject o)
            {
                if (o.EcoClass?.Properties.Find(target.Member, true) is EcoFeature f) { f.SetValue(o, value); return; }
                var p = o.GetType().GetProperty(target.Member, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (p != null) { p.SetValue(o, EcoTypeSystem.ConvertTo(value, p.PropertyType)); return; }
            }
            throw new Exception("Cannot assign " + target.Member);
        }

        public static List<object> AsList(object v)
        {
            if (v == null) return new List<object>();
            if (v is string || !(v is IEnumerable e)) return new List<object> { v };
            return e.Cast<object>().ToList();
        }

        private static bool AsBool(object v) => v is bool b ? b : v != null && !(v is IEnumerable e && !(v is string) && !e.Cast<object>().Any()) && Convert.ToBoolean(v);

        public static object Navigate(object owner, string name)
        {
            if (owner == null) return null;
            if (owner is IEnumerable e && !(owner is string))
                return e.Cast<object>().Select(o => Navigate(o, name)).SelectMany(v => v is IEnumerable ie && !(v is string) ? ie.Cast<object>() : new[] { v }).Where(v => v != null).ToList();
            if (owner is EcoObject eo && eo.EcoClass?.Properties.Find(name, true) is EcoFeature f)
                return f.GetValue(eo);
            if (owner is string s && name.Equals("Length", StringComparison.OrdinalIgnoreCase)) return s.Length;
            var p = owner.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p != null) return p.GetValue(owner);
            throw new Exception("Unknown member " + name + " on " + owner.GetType().Name);
        }

        private static object CallMethod(object owner, string name, List<object> args)
        {
            switch (name.ToLowerInvariant())
            {
                case "sqllikecaseinsensitive":
                case "sqllike":
                    if (owner == null) return false;
                    var pattern = "^" + Regex.Escape(args[0]?.ToString() ?? "").Replace("%", ".*").Replace("_", ".") + "$";
                    return Regex.IsMatch(owner.ToString(), pattern, name.Length > 7 ? RegexOptions.IgnoreCase | RegexOptions.Singleline : RegexOptions.Singleline);
                case "toupper": return owner?.ToString().ToUpperInvariant();
                case "tolower": return owner?.ToString().ToLowerInvariant();
                case "tostring":
                case "asstring": return owner == null ? "" : Convert.ToString(owner, CultureInfo.InvariantCulture);
                case "isnull": return owner == null;
                case "notnull": return owner != null;
                case "externalid": return (owner as IEcoObject)?.ExternalId();
                case "contains": return owner?.ToString().Contains(args[0]?.ToString() ?? "") == true;
                case "adddays": return owner == null ? null : (object)((DateTime)owner).AddDays(Convert.ToDouble(args[0]));
                case "addhours": return owner == null ? null : (object)((DateTime)owner).AddHours(Convert.ToDouble(args[0]));
                case "addminutes": return owner == null ? null : (object)((DateTime)owner).AddMinutes(Convert.ToDouble(args[0]));
                case "addseconds": return owner == null ? null : (object)((DateTime)owner).AddSeconds(Convert.ToDouble(args[0]));
            }
            if (owner == null) return null;
            var m = owner.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(mi => mi.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && mi.GetParameters().Length == args.Count);
            if (m == null) throw new Exception("Unknown method " + name + " on " + owner.GetType().Name);
            var pars = m.GetParameters();
            var res = m.Invoke(owner, args.Select((a, i) => EcoTypeSystem.ConvertTo(a, pars[i].ParameterType)).ToArray());
            return m.ReturnType == typeof(void) ? null : res;
        }

        private static object Normalize(object v) => v is Enum ? v.ToString() : v;

        public static bool ValuesEqual(object a, object b)
        {
            a = Normalize(a); b = Normalize(b);
            if (a == null || b == null) return a == null && b == null;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a) == Convert.ToDecimal(b);
            return a.Equals(b);
        }

        private static bool IsNumber(object v) => v is int || v is long || v is double || v is decimal || v is float || v is short || v is byte;

        private static int CompareValues(object a, object b)
        {
            a = Normalize(a); b = Normalize(b);
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
            if (a is string sa && b is string sb) return string.Compare(sa, sb, StringComparison.Ordinal);
            return ((IComparable)a).CompareTo(b);
        }

        private static object Compare(object a, object b, string op)
        {
            switch (op)
            {
                case "=": return ValuesEqual(a, b);
                case "<>": return !ValuesEqual(a, b);
            }
            if (a == null || b == null) return false;
            var c = CompareValues(a, b);
            return op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
        }

        private static object Arithmetic(object a, object b, string op)
        {
            if (op == "+" && (a is string || b is string)) return Convert.ToString(a, CultureInfo.InvariantCulture) + Convert.ToString(b, CultureInfo.InvariantCulture);
            if (a == null || b == null) return null;
            if (a is DateTime da && b is TimeSpan tb) return op == "+" ? da + tb : da - tb;
            if (a is DateTime d1 && b is DateTime d2 && op == "-") return d1 - d2;
            if ((a is int || a is long) && (b is int || b is long) && op != "/")
            {
                long x = Convert.ToInt64(a), y = Convert.ToInt64(b);
                long r = op == "+" ? x + y : op == "-" ? x - y : op == "*" ? x * y : op == "div" ? x / y : x % y;
                return r >= int.MinValue && r <= int.MaxValue ? (object)(int)r : r;
            }
            double p = Convert.ToDouble(a), q = Convert.ToDouble(b);
            return op == "+" ? p + q : op == "-" ? p - q : op == "*" ? p * q : op == "div" ? Math.Floor(p / q) : op == "mod" ? p % q : p / q;
        }
    }
}
