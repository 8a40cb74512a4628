/*
 * Holds one server-to-device websocket message as a protobuf oneof, so at most one of seven
 * payloads is set at a time. The payload lives in content_ and the active case in contentCase_,
 * and the setters, ClearContent, copying, merging and parsing keep those two fields in step. Every
 * read, equality, hash, size and write path branches on contentCase_. Output flows from WriteTo
 * into InternalWriteTo, and CalculateSize has to match it byte for byte. Input flows from
 * MergeFrom(CodedInputStream) into InternalMergeFrom, which keeps unrecognized fields in
 * _unknownFields so they are written back out.
 */
using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

namespace ObnoZa.Cloud.Proto {
  /// <summary>Server to device websocket messages.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class WebSocketServerMessage : pb::IMessage<WebSocketServerMessage>
      , pb::IBufferMessage
  {
    /// <summary>
    /// Shared parser that creates each message with the parameterless constructor and then merges
    /// the bytes into it.
    /// </summary>
    private static readonly pb::MessageParser<WebSocketServerMessage> _parser = new pb::MessageParser<WebSocketServerMessage>(() => new WebSocketServerMessage());
    /// <summary>
    /// Holds fields read off the wire whose tags match none of the seven payloads. It stays null
    /// until one is seen, and is then written, sized, compared, hashed, cloned and merged alongside
    /// the oneof.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<WebSocketServerMessage> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Finds the schema description by its position in the websocket descriptor's message list,
      // not by name.
      get { return global::ObnoZa.Cloud.Proto.WebsocketReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // Explicit interface member that forwards to the static descriptor, so reflection through
      // IMessage sees the same schema.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WebSocketServerMessage() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WebSocketServerMessage(WebSocketServerMessage other) : this() {
      // Deep-copies only the active payload, because inactive cases read as null through their
      // getters. A source whose case is None leaves this copy empty.
      switch (other.ContentCase) {
        case ContentOneofCase.Pong:
          Pong = other.Pong.Clone();
          break;
        case ContentOneofCase.Ok:
          Ok = other.Ok.Clone();
          break;
        case ContentOneofCase.AuthenticationRejection:
          AuthenticationRejection = other.AuthenticationRejection.Clone();
          break;
        case ContentOneofCase.SubscriptionFailure:
          SubscriptionFailure = other.SubscriptionFailure.Clone();
          break;
        case ContentOneofCase.DeviceEvent:
          DeviceEvent = other.DeviceEvent.Clone();
          break;
        case ContentOneofCase.CommandAccepted:
          CommandAccepted = other.CommandAccepted.Clone();
          break;
        case ContentOneofCase.CommandsCanceled:
          CommandsCanceled = other.CommandsCanceled.Clone();
          break;
      }

      // Unknown fields are cloned as well, so data this schema does not recognize survives the
      // copy.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public WebSocketServerMessage Clone() {
      // Goes through the copy constructor, which clones the nested payload, so editing the clone's
      // payload leaves the original untouched.
      return new WebSocketServerMessage(this);
    }

    /// <summary>Field number for the "pong" field.</summary>
    public const int PongFieldNumber = 1;
    /// <summary>Field number for the "ok" field.</summary>
    public const int OkFieldNumber = 2;
    /// <summary>Field number for the "authentication_rejection" field.</summary>
    public const int AuthenticationRejectionFieldNumber = 3;
    /// <summary>Field number for the "subscription_failure" field.</summary>
    public const int SubscriptionFailureFieldNumber = 4;
    /// <summary>Field number for the "device_event" field.</summary>
    public const int DeviceEventFieldNumber = 5;
    /// <summary>Field number for the "command_accepted" field.</summary>
    public const int CommandAcceptedFieldNumber = 6;
    /// <summary>Field number for the "commands_canceled" field.</summary>
    public const int CommandsCanceledFieldNumber = 7;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Pong Pong {
      // Returns the payload only while Pong is the active case; otherwise it returns null even if
      // content_ holds another payload's object.
      get { return contentCase_ == ContentOneofCase.Pong ? (Pong) content_ : null; }
      set {
        content_ = value;
        // Assigning a value switches the case to Pong and drops whatever payload was set before.
        // Assigning null clears the whole oneof to None, not just Pong: setting Pong = null while
        // Ok is active also clears Ok.
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Pong;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Ok Ok {
      get { return contentCase_ == ContentOneofCase.Ok ? (Ok) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.Ok;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public AuthenticationRejection AuthenticationRejection {
      get { return contentCase_ == ContentOneofCase.AuthenticationRejection ? (AuthenticationRejection) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.AuthenticationRejection;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public SubscriptionFailure SubscriptionFailure {
      get { return contentCase_ == ContentOneofCase.SubscriptionFailure ? (SubscriptionFailure) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.SubscriptionFailure;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ServerDeviceEvent DeviceEvent {
      // Here the case name and the payload type differ: the DeviceEvent case holds a
      // ServerDeviceEvent.
      get { return contentCase_ == ContentOneofCase.DeviceEvent ? (ServerDeviceEvent) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.DeviceEvent;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CommandAccepted CommandAccepted {
      get { return contentCase_ == ContentOneofCase.CommandAccepted ? (CommandAccepted) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.CommandAccepted;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CommandsCanceled CommandsCanceled {
      get { return contentCase_ == ContentOneofCase.CommandsCanceled ? (CommandsCanceled) content_ : null; }
      set {
        content_ = value;
        contentCase_ = value == null ? ContentOneofCase.None : ContentOneofCase.CommandsCanceled;
      }
    }

    /// <summary>
    /// Single slot shared by all seven payloads. Its runtime type only means something together
    /// with contentCase_, and each getter checks the case before it casts.
    /// </summary>
    private object content_;
    /// <summary>Enum of possible cases for the "content" oneof.</summary>
    public enum ContentOneofCase {
      /// <summary>
      /// Each case value equals its payload's field number, for example CommandAccepted = 6 =
      /// CommandAcceptedFieldNumber. None means no payload is set.
      /// </summary>
      None = 0,
      Pong = 1,
      Ok = 2,
      AuthenticationRejection = 3,
      SubscriptionFailure = 4,
      DeviceEvent = 5,
      CommandAccepted = 6,
      CommandsCanceled = 7,
    }
    /// <summary>
    /// Starts at None, so a new message has no payload, and CalculateSize returns 0 until a payload
    /// or an unknown field is added.
    /// </summary>
    private ContentOneofCase contentCase_ = ContentOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ContentOneofCase ContentCase {
      get { return contentCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearContent() {
      // Resets both halves of the oneof together and leaves any unknown fields in place.
      contentCase_ = ContentOneofCase.None;
      content_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // Objects of another type become null through the cast and compare as unequal.
      return Equals(other as WebSocketServerMessage);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(WebSocketServerMessage other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Every getter returns null for an inactive case, so comparing all seven accessors comes
      // down to comparing the single active payload by value.
      if (!object.Equals(Pong, other.Pong)) return false;
      if (!object.Equals(Ok, other.Ok)) return false;
      if (!object.Equals(AuthenticationRejection, other.AuthenticationRejection)) return false;
      if (!object.Equals(SubscriptionFailure, other.SubscriptionFailure)) return false;
      if (!object.Equals(DeviceEvent, other.DeviceEvent)) return false;
      if (!object.Equals(CommandAccepted, other.CommandAccepted)) return false;
      if (!object.Equals(CommandsCanceled, other.CommandsCanceled)) return false;
      // Then the case itself and the preserved unknown fields are compared, so two messages are
      // equal only when both match as well.
      if (ContentCase != other.ContentCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // XORs the active payload's hash with the case number and the unknown fields' hash, so equal
      // messages get equal hashes. An empty message with no unknown fields hashes to 1 ^ 0 = 1.
      int hash = 1;
      if (contentCase_ == ContentOneofCase.Pong) hash ^= Pong.GetHashCode();
      if (contentCase_ == ContentOneofCase.Ok) hash ^= Ok.GetHashCode();
      if (contentCase_ == ContentOneofCase.AuthenticationRejection) hash ^= AuthenticationRejection.GetHashCode();
      if (contentCase_ == ContentOneofCase.SubscriptionFailure) hash ^= SubscriptionFailure.GetHashCode();
      if (contentCase_ == ContentOneofCase.DeviceEvent) hash ^= DeviceEvent.GetHashCode();
      if (contentCase_ == ContentOneofCase.CommandAccepted) hash ^= CommandAccepted.GetHashCode();
      if (contentCase_ == ContentOneofCase.CommandsCanceled) hash ^= CommandsCanceled.GetHashCode();
      hash ^= (int) contentCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON text for diagnostics; the DebuggerDisplay attribute on the
      // class shows this string.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // Hands the stream to the buffer-based write path, which ends up in InternalWriteTo.
      output.WriteRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag byte is the field number shifted left three bits plus wire type 2
      // (length-delimited). For example Pong is (1 << 3) | 2 = 10 and CommandsCanceled is (7 << 3)
      // | 2 = 58.
      if (contentCase_ == ContentOneofCase.Pong) {
        output.WriteRawTag(10);
        output.WriteMessage(Pong);
      }
      if (contentCase_ == ContentOneofCase.Ok) {
        output.WriteRawTag(18);
        output.WriteMessage(Ok);
      }
      if (contentCase_ == ContentOneofCase.AuthenticationRejection) {
        output.WriteRawTag(26);
        output.WriteMessage(AuthenticationRejection);
      }
      if (contentCase_ == ContentOneofCase.SubscriptionFailure) {
        output.WriteRawTag(34);
        output.WriteMessage(SubscriptionFailure);
      }
      if (contentCase_ == ContentOneofCase.DeviceEvent) {
        output.WriteRawTag(42);
        output.WriteMessage(DeviceEvent);
      }
      if (contentCase_ == ContentOneofCase.CommandAccepted) {
        output.WriteRawTag(50);
        output.WriteMessage(CommandAccepted);
      }
      if (contentCase_ == ContentOneofCase.CommandsCanceled) {
        output.WriteRawTag(58);
        output.WriteMessage(CommandsCanceled);
      }
      // Unknown fields are written after the payload, so bytes this schema does not recognize are
      // passed on rather than lost.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Each tag here fits in one byte because field numbers 1 to 7 are below 16, hence the
      // constant 1. ComputeMessageSize adds the length prefix and the nested body.
      int size = 0;
      if (contentCase_ == ContentOneofCase.Pong) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Pong);
      }
      if (contentCase_ == ContentOneofCase.Ok) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(Ok);
      }
      if (contentCase_ == ContentOneofCase.AuthenticationRejection) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(AuthenticationRejection);
      }
      if (contentCase_ == ContentOneofCase.SubscriptionFailure) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SubscriptionFailure);
      }
      if (contentCase_ == ContentOneofCase.DeviceEvent) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(DeviceEvent);
      }
      if (contentCase_ == ContentOneofCase.CommandAccepted) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CommandAccepted);
      }
      if (contentCase_ == ContentOneofCase.CommandsCanceled) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CommandsCanceled);
      }
      // Unknown fields are counted the same way InternalWriteTo writes them, so the size matches
      // the bytes produced.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(WebSocketServerMessage other) {
      // A null source is ignored and does not throw.
      if (other == null) {
        return;
      }
      // Merges the source's active payload into this message. When both have the same case, the
      // payloads merge field by field. When the cases differ, the getter returns null and a fresh
      // object replaces the current payload. For example, if this holds Pong and other holds Ok, a
      // new Ok is created and the Pong is lost.
      switch (other.ContentCase) {
        case ContentOneofCase.Pong:
          if (Pong == null) {
            Pong = new global::ObnoZa.Cloud.Proto.Pong();
          }
          Pong.MergeFrom(other.Pong);
          break;
        case ContentOneofCase.Ok:
          if (Ok == null) {
            Ok = new global::ObnoZa.Cloud.Proto.Ok();
          }
          Ok.MergeFrom(other.Ok);
          break;
        case ContentOneofCase.AuthenticationRejection:
          if (AuthenticationRejection == null) {
            AuthenticationRejection = new global::ObnoZa.Cloud.Proto.AuthenticationRejection();
          }
          AuthenticationRejection.MergeFrom(other.AuthenticationRejection);
          break;
        case ContentOneofCase.SubscriptionFailure:
          if (SubscriptionFailure == null) {
            SubscriptionFailure = new global::ObnoZa.Cloud.Proto.SubscriptionFailure();
          }
          SubscriptionFailure.MergeFrom(other.SubscriptionFailure);
          break;
        case ContentOneofCase.DeviceEvent:
          if (DeviceEvent == null) {
            DeviceEvent = new global::ObnoZa.Cloud.Proto.ServerDeviceEvent();
          }
          DeviceEvent.MergeFrom(other.DeviceEvent);
          break;
        case ContentOneofCase.CommandAccepted:
          if (CommandAccepted == null) {
            CommandAccepted = new global::ObnoZa.Cloud.Proto.CommandAccepted();
          }
          CommandAccepted.MergeFrom(other.CommandAccepted);
          break;
        case ContentOneofCase.CommandsCanceled:
          if (CommandsCanceled == null) {
            CommandsCanceled = new global::ObnoZa.Cloud.Proto.CommandsCanceled();
          }
          CommandsCanceled.MergeFrom(other.CommandsCanceled);
          break;
      }

      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // Routes stream input into InternalMergeFrom, so existing content is merged into and is not
      // cleared first.
      input.ReadRawMessage(this);
    }
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // Reads until ReadTag returns 0, which marks the end of the input or of the current nested
      // message.
      while ((tag = input.ReadTag()) != 0) {
        // The low three bits of a tag are the wire type; 4 means end-group.
        if ((tag & 7) == 4) {
          // Abort on any end group tag.
          return;
        }
        switch(tag) {
          default:
            // Tags that match no payload are kept rather than dropped. This includes a known field
            // number arriving with another wire type, such as field 1 as a varint, tag 8.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            // If Pong was already active, its old value is merged into the new builder first, so
            // repeated occurrences on the wire combine. If another case was active, it is
            // replaced, so the last payload in the stream decides the case.
            Pong subBuilder = new global::ObnoZa.Cloud.Proto.Pong();
            if (contentCase_ == ContentOneofCase.Pong) {
              subBuilder.MergeFrom(Pong);
            }
            input.ReadMessage(subBuilder);
            // Assigning through the setter updates contentCase_ together with content_.
            Pong = subBuilder;
            break;
          }
          case 18: {
            Ok subBuilder = new global::ObnoZa.Cloud.Proto.Ok();
            if (contentCase_ == ContentOneofCase.Ok) {
              subBuilder.MergeFrom(Ok);
            }
            input.ReadMessage(subBuilder);
            Ok = subBuilder;
            break;
          }
          case 26: {
            AuthenticationRejection subBuilder = new global::ObnoZa.Cloud.Proto.AuthenticationRejection();
            if (contentCase_ == ContentOneofCase.AuthenticationRejection) {
              subBuilder.MergeFrom(AuthenticationRejection);
            }
            input.ReadMessage(subBuilder);
            AuthenticationRejection = subBuilder;
            break;
          }
          case 34: {
            SubscriptionFailure subBuilder = new global::ObnoZa.Cloud.Proto.SubscriptionFailure();
            if (contentCase_ == ContentOneofCase.SubscriptionFailure) {
              subBuilder.MergeFrom(SubscriptionFailure);
            }
            input.ReadMessage(subBuilder);
            SubscriptionFailure = subBuilder;
            break;
          }
          case 42: {
            // Parses into ServerDeviceEvent, the same type the DeviceEvent getter casts to.
            ServerDeviceEvent subBuilder = new global::ObnoZa.Cloud.Proto.ServerDeviceEvent();
            if (contentCase_ == ContentOneofCase.DeviceEvent) {
              subBuilder.MergeFrom(DeviceEvent);
            }
            input.ReadMessage(subBuilder);
            DeviceEvent = subBuilder;
            break;
          }
          case 50: {
            CommandAccepted subBuilder = new global::ObnoZa.Cloud.Proto.CommandAccepted();
            if (contentCase_ == ContentOneofCase.CommandAccepted) {
              subBuilder.MergeFrom(CommandAccepted);
            }
            input.ReadMessage(subBuilder);
            CommandAccepted = subBuilder;
            break;
          }
          case 58: {
            // Follows the same merge-then-replace steps as the other cases; tag 58 matches the one
            // written for CommandsCanceled in InternalWriteTo.
            CommandsCanceled subBuilder = new global::ObnoZa.Cloud.Proto.CommandsCanceled();
            if (contentCase_ == ContentOneofCase.CommandsCanceled) {
              subBuilder.MergeFrom(CommandsCanceled);
            }
            input.ReadMessage(subBuilder);
            CommandsCanceled = subBuilder;
            break;
          }
        }
      }
    }
  }

}

    #endregion Designer generated code
