/*
 * Plain holder of a name, color and integer value; ToString prints them as "Value, Name, Color".
 */
namespace Jallavia.Breeze.Api.Entry
{
    public class Class
    {
        public string Name { get; set; }

        public string Color { get; set; }

        public int Value { get; set; }

        public override string ToString()
        {
            return Value + ", " + Name + ", " + Color;
        }
    }
}
