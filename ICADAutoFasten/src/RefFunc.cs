/// <summary>
/// Func-like delegates whose last one or three parameters are passed by reference.
/// </summary>
internal delegate TResult RefFunc<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4);
internal delegate TResult TripleRefFunc<T1, T2, T3, T4, T5, T6, TResult>(T1 arg1, T2 arg2, T3 arg3, ref T4 arg4, ref T5 arg5, ref T6 arg6);
