/*
 * Delegate type that takes its argument as an in parameter, a read-only reference.
 */
namespace SolbeLor.BaseCommon;

public delegate void ActionIn<T>(in T item);  
