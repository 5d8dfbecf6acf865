/*
 * Mutable holder that an operation fills in after it runs, so a reference can be handed out before
 * the value exists.
 */
using InstGlobal.UserAuth;

namespace SupportLib.SaleOperations
{
    public class ResultValue<T>
    {
        T _value;

        public ResultValue() { }

        public ResultValue(T value)
        {
            Value = value;
        }

        public T Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public override string ToString()
        {
            // Prints "n/a" for null or the type's default, so a value type holding 0 also shows
            // "n/a".
            return Value == null || Value.Equals(default(T)) ? "n/a" : Value.ToString();
        }
    }
}
