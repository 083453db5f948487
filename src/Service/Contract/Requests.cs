/*
 * Wraps one struct value, such as a configuration key, as a data-contract request; ToSimpleRequest
 * builds one from an enum value.
 */
using System.Runtime.Serialization;

namespace DALRIVIK.Lead.HHLPSS.Service.Contract.Requests;

[DataContract]
public class SimpleRequest<T> where T : struct
{
    [DataMember(Order = 1)]
    public T Value { get; set; }
}

public static class SimpleRequestExtensions
{
    public static SimpleRequest<T> ToSimpleRequest<T>(this T value) where T : struct, Enum => new() { Value = value };
}
