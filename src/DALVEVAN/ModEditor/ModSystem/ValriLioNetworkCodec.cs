/*
 * Defines a typed message descriptor, a context of sender, request and battle session ids, and a
 * flat wire envelope with a byte payload.
 */
namespace DALVEVAN.ModEditor.ModSystem;
public sealed record ValriLioMessageContext(string SenderPeerId,string RequestId,string BattleSessionId);
/// <summary>
/// Name, Version and Kind can be set only by object initializers inside this assembly.
/// </summary>
public sealed class ValriLioMessage<T>{internal ValriLioNetworkService Service; internal ValriLioCodec<T> Codec; public string Name{get;internal init;} public int Version{get;internal init;} public ValriLioMessageKind Kind{get;internal init;}}
internal sealed class ValriLioWireMessage{public string Owner{get;set;}public string Name{get;set;}public int Version{get;set;}public string Session{get;set;}public string RequestId{get;set;}public byte[] Payload{get;set;}}
