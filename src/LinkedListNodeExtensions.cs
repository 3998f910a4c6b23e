using System.Collections.Generic;

/// <summary>
/// Treats a LinkedList as a ring.
/// </summary>
public static class LinkedListNodeExtensions
{
    // ---------------------------------------------------------------------------
    // Возвращает следующий, а если справа конец списка, то первый
    // ---------------------------------------------------------------------------
    public static LinkedListNode<T>     NextOrFirst<T>(this LinkedListNode<T> current)
    {
        // A node removed from its list has List null and throws here.
        return current.Next == null ? current.List.First : current.Next;
    }
    // ---------------------------------------------------------------------------
    // Геттер до начала списка, если на начале, переходит в самый конец
    // ---------------------------------------------------------------------------
    public static LinkedListNode<T>     PreviousOrLast<T>(this LinkedListNode<T> current)
    {
        return current.Previous == null ? current.List.Last : current.Previous;
    }
}
