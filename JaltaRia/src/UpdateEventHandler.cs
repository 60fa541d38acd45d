/*
 * Declares the callback signature for update events that carry UpdateEventArgs.
 */
namespace JaltaRia
{
    public delegate void UpdateEventHandler(object sender, UpdateEventArgs e);
}
