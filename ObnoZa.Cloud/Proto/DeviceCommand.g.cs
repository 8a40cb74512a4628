#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace ObnoZa.Cloud.Proto {

  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class DeviceCommand : pb::IMessage<DeviceCommand>, pb::IBufferMessage {
    private static readonly pb::MessageParser<DeviceCommand> _parser = new pb::MessageParser<DeviceCommand>(() => new DeviceCommand());
    private pb::UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<DeviceCommand> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      get { return global::ObnoZa.Cloud.Proto.CommandsReflection.Descriptor.MessageTypes[8]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceCommand() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceCommand(DeviceCommand other) : this() {
      switch (other.IntentCase) {
        case IntentOneofCase.SetImage:
          SetImage = other.SetImage.Clone();
          break;
        case IntentOneofCase.SetBrightness:
          SetBrightness = other.SetBrightness.Clone();
          break;
        case IntentOneofCase.SetLedColor:
          SetLedColor = other.SetLedColor.Clone();
          break;
        case IntentOneofCase.PlayPattern:
          PlayPattern = other.PlayPattern.Clone();
          break;
        case IntentOneofCase.ShowText:
          ShowText = other.ShowText.Clone();
          break;
        case IntentOneofCase.RestartDevice:
          RestartDevice = other.RestartDevice.Clone();
          break;
        case IntentOneofCase.RawAtCommand:
          RawAtCommand = other.RawAtCommand.Clone();
          break;
      }

      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public DeviceCommand Clone() {
      return new DeviceCommand(this);
    }

    /// <summary>Field number for the "set_image" field.</summary>
    public const int SetImageFieldNumber = 1;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.SetImage SetImage {
      get { return intentCase_ == IntentOneofCase.SetImage ? (global::ObnoZa.Cloud.Proto.SetImage) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.SetImage;
      }
    }

    /// <summary>Field number for the "set_brightness" field.</summary>
    public const int SetBrightnessFieldNumber = 2;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.SetBrightness SetBrightness {
      get { return intentCase_ == IntentOneofCase.SetBrightness ? (global::ObnoZa.Cloud.Proto.SetBrightness) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.SetBrightness;
      }
    }

    /// <summary>Field number for the "set_led_color" field.</summary>
    public const int SetLedColorFieldNumber = 3;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.SetLedColor SetLedColor {
      get { return intentCase_ == IntentOneofCase.SetLedColor ? (global::ObnoZa.Cloud.Proto.SetLedColor) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.SetLedColor;
      }
    }

    /// <summary>Field number for the "play_pattern" field.</summary>
    public const int PlayPatternFieldNumber = 4;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.PlayPattern PlayPattern {
      get { return intentCase_ == IntentOneofCase.PlayPattern ? (global::ObnoZa.Cloud.Proto.PlayPattern) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.PlayPattern;
      }
    }

    /// <summary>Field number for the "show_text" field.</summary>
    public const int ShowTextFieldNumber = 5;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.ShowText ShowText {
      get { return intentCase_ == IntentOneofCase.ShowText ? (global::ObnoZa.Cloud.Proto.ShowText) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.ShowText;
      }
    }

    /// <summary>Field number for the "restart_device" field.</summary>
    public const int RestartDeviceFieldNumber = 6;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.RestartDevice RestartDevice {
      get { return intentCase_ == IntentOneofCase.RestartDevice ? (global::ObnoZa.Cloud.Proto.RestartDevice) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.RestartDevice;
      }
    }

    /// <summary>Field number for the "raw_at_command" field.</summary>
    public const int RawAtCommandFieldNumber = 7;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::ObnoZa.Cloud.Proto.RawAtCommand RawAtCommand {
      get { return intentCase_ == IntentOneofCase.RawAtCommand ? (global::ObnoZa.Cloud.Proto.RawAtCommand) intent_ : null; }
      set {
        intent_ = value;
        intentCase_ = value == null ? IntentOneofCase.None : IntentOneofCase.RawAtCommand;
      }
    }

    private object intent_;
    /// <summary>Enum of possible cases for the "intent" oneof.</summary>
    public enum IntentOneofCase {
      None = 0,
      SetImage = 1,
      SetBrightness = 2,
      SetLedColor = 3,
      PlayPattern = 4,
      ShowText = 5,
      RestartDevice = 6,
      RawAtCommand = 7,
    }
    private IntentOneofCase intentCase_ = IntentOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public IntentOneofCase IntentCase {
      get { return intentCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearIntent() {
      intentCase_ = IntentOneofCase.None;
      intent_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as DeviceCommand);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(DeviceCommand other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (!object.Equals(SetImage, other.SetImage)) return false;
      if (!object.Equals(SetBrightness, other.SetBrightness)) return false;
      if (!object.Equals(SetLedColor, other.SetLedColor)) return false;
      if (!object.Equals(PlayPattern, other.PlayPattern)) return false;
      if (!object.Equals(ShowText, other.ShowText)) return false;
      if (!object.Equals(RestartDevice, other.RestartDevice)) return false;
      if (!object.Equals(RawAtCommand, other.RawAtCommand)) return false;
      if (IntentCase != other.IntentCase) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (intentCase_ == IntentOneofCase.SetImage) hash ^= SetImage.GetHashCode();
      if (intentCase_ == IntentOneofCase.SetBrightness) hash ^= SetBrightness.GetHashCode();
      if (intentCase_ == IntentOneofCase.SetLedColor) hash ^= SetLedColor.GetHashCode();
      if (intentCase_ == IntentOneofCase.PlayPattern) hash ^= PlayPattern.GetHashCode();
      if (intentCase_ == IntentOneofCase.ShowText) hash ^= ShowText.GetHashCode();
      if (intentCase_ == IntentOneofCase.RestartDevice) hash ^= RestartDevice.GetHashCode();
      if (intentCase_ == IntentOneofCase.RawAtCommand) hash ^= RawAtCommand.GetHashCode();
      hash ^= (int) intentCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (intentCase_ == IntentOneofCase.SetImage) {
        output.WriteRawTag(10);
        output.WriteMessage(SetImage);
      }
      if (intentCase_ == IntentOneofCase.SetBrightness) {
        output.WriteRawTag(18);
        output.WriteMessage(SetBrightness);
      }
      if (intentCase_ == IntentOneofCase.SetLedColor) {
        output.WriteRawTag(26);
        output.WriteMessage(SetLedColor);
      }
      if (intentCase_ == IntentOneofCase.PlayPattern) {
        output.WriteRawTag(34);
        output.WriteMessage(PlayPattern);
      }
      if (intentCase_ == IntentOneofCase.ShowText) {
        output.WriteRawTag(42);
        output.WriteMessage(ShowText);
      }
      if (intentCase_ == IntentOneofCase.RestartDevice) {
        output.WriteRawTag(50);
        output.WriteMessage(RestartDevice);
      }
      if (intentCase_ == IntentOneofCase.RawAtCommand) {
        output.WriteRawTag(58);
        output.WriteMessage(RawAtCommand);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (intentCase_ == IntentOneofCase.SetImage) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SetImage);
      }
      if (intentCase_ == IntentOneofCase.SetBrightness) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SetBrightness);
      }
      if (intentCase_ == IntentOneofCase.SetLedColor) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(SetLedColor);
      }
      if (intentCase_ == IntentOneofCase.PlayPattern) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(PlayPattern);
      }
      if (intentCase_ == IntentOneofCase.ShowText) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(ShowText);
      }
      if (intentCase_ == IntentOneofCase.RestartDevice) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(RestartDevice);
      }
      if (intentCase_ == IntentOneofCase.RawAtCommand) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(RawAtCommand);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(DeviceCommand other) {
      if (other == null) {
        return;
      }
      switch (other.IntentCase) {
        case IntentOneofCase.SetImage:
          if (SetImage == null) {
            SetImage = new global::ObnoZa.Cloud.Proto.SetImage();
          }
          SetImage.MergeFrom(other.SetImage);
          break;
        case IntentOneofCase.SetBrightness:
          if (SetBrightness == null) {
            SetBrightness = new global::ObnoZa.Cloud.Proto.SetBrightness();
          }
          SetBrightness.MergeFrom(other.SetBrightness);
          break;
        case IntentOneofCase.SetLedColor:
          if (SetLedColor == null) {
            SetLedColor = new global::ObnoZa.Cloud.Proto.SetLedColor();
          }
          SetLedColor.MergeFrom(other.SetLedColor);
          break;
        case IntentOneofCase.PlayPattern:
          if (PlayPattern == null) {
            PlayPattern = new global::ObnoZa.Cloud.Proto.PlayPattern();
          }
          PlayPattern.MergeFrom(other.PlayPattern);
          break;
        case IntentOneofCase.ShowText:
          if (ShowText == null) {
            ShowText = new global::ObnoZa.Cloud.Proto.ShowText();
          }
          ShowText.MergeFrom(other.ShowText);
          break;
        case IntentOneofCase.RestartDevice:
          if (RestartDevice == null) {
            RestartDevice = new global::ObnoZa.Cloud.Proto.RestartDevice();
          }
          RestartDevice.MergeFrom(other.RestartDevice);
          break;
        case IntentOneofCase.RawAtCommand:
          if (RawAtCommand == null) {
            RawAtCommand = new global::ObnoZa.Cloud.Proto.RawAtCommand();
          }
          RawAtCommand.MergeFrom(other.RawAtCommand);
          break;
      }

      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) {
          return;
        }
        switch(tag) {
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            global::ObnoZa.Cloud.Proto.SetImage subBuilder = new global::ObnoZa.Cloud.Proto.SetImage();
            if (intentCase_ == IntentOneofCase.SetImage) {
              subBuilder.MergeFrom(SetImage);
            }
            input.ReadMessage(subBuilder);
            SetImage = subBuilder;
            break;
          }
          case 18: {
            global::ObnoZa.Cloud.Proto.SetBrightness subBuilder = new global::ObnoZa.Cloud.Proto.SetBrightness();
            if (intentCase_ == IntentOneofCase.SetBrightness) {
              subBuilder.MergeFrom(SetBrightness);
            }
            input.ReadMessage(subBuilder);
            SetBrightness = subBuilder;
            break;
          }
          case 26: {
            global::ObnoZa.Cloud.Proto.SetLedColor subBuilder = new global::ObnoZa.Cloud.Proto.SetLedColor();
            if (intentCase_ == IntentOneofCase.SetLedColor) {
              subBuilder.MergeFrom(SetLedColor);
            }
            input.ReadMessage(subBuilder);
            SetLedColor = subBuilder;
            break;
          }
          case 34: {
            global::ObnoZa.Cloud.Proto.PlayPattern subBuilder = new global::ObnoZa.Cloud.Proto.PlayPattern();
            if (intentCase_ == IntentOneofCase.PlayPattern) {
              subBuilder.MergeFrom(PlayPattern);
            }
            input.ReadMessage(subBuilder);
            PlayPattern = subBuilder;
            break;
          }
          case 42: {
            global::ObnoZa.Cloud.Proto.ShowText subBuilder = new global::ObnoZa.Cloud.Proto.ShowText();
            if (intentCase_ == IntentOneofCase.ShowText) {
              subBuilder.MergeFrom(ShowText);
            }
            input.ReadMessage(subBuilder);
            ShowText = subBuilder;
            break;
          }
          case 50: {
            global::ObnoZa.Cloud.Proto.RestartDevice subBuilder = new global::ObnoZa.Cloud.Proto.RestartDevice();
            if (intentCase_ == IntentOneofCase.RestartDevice) {
              subBuilder.MergeFrom(RestartDevice);
            }
            input.ReadMessage(subBuilder);
            RestartDevice = subBuilder;
            break;
          }
          case 58: {
            global::ObnoZa.Cloud.Proto.RawAtCommand subBuilder = new global::ObnoZa.Cloud.Proto.RawAtCommand();
            if (intentCase_ == IntentOneofCase.RawAtCommand) {
              subBuilder.MergeFrom(RawAtCommand);
            }
            input.ReadMessage(subBuilder);
            RawAtCommand = subBuilder;
            break;
          }
        }
      }
    }

  }

  /// <summary>Holder for reflection information generated from Events.proto</summary>
  public static class EventsReflection {
    static EventsReflection() {
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CgxldmVudHMucHJvdG8aDmNvbW1hbmRzLnByb3RvIiUKE0RldmljZVN0YXR1",
            "c0NoYW5nZWQSDgoGb25saW5lGAEgASgIIngKDURldmljZVVwZGF0ZWQSFwoP",
            "c3RvcmFnZV9tb3VudGVkGAEgASgIEhUKDXN0b3JhZ2VfdG90YWwYAiABKAUS",
            "FAoMc3RvcmFnZV9mcmVlGAMgASgFEgwKBHJzc2kYBCABKAUSEwoLdGVtcGVy",
            "YXR1cmUYBSABKAIiVQoOQ29tbWFuZENyZWF0ZWQSEgoKY29tbWFuZF9pZBgB",
            "IAEoCRIPCgdjb21tYW5kGAIgASgJEh4KBmludGVudBgDIAEoCzIOLkRldmlj",
            "ZUNvbW1hbmQiRgoOQ29tbWFuZFVwZGF0ZWQSEgoKY29tbWFuZF9pZBgBIAEo",
            "CRIOCgZzdGF0dXMYAiABKAkSEAoIcmVzcG9uc2UYAyABKAkiNgoMRXZlbnRD",
            "cmVhdGVkEhIKCmV2ZW50X3R5cGUYASABKAkSEgoKZXZlbnRfZGF0YRgCIAEo",
            "CSLAAQoRQ2xpZW50RGV2aWNlRXZlbnQSEQoJZGV2aWNlX2lkGAEgASgJEhEK",
            "CXRpbWVzdGFtcBgCIAEoCRIoCg5kZXZpY2VfdXBkYXRlZBgEIAEoCzIOLkRl",
            "dmljZVVwZGF0ZWRIABIqCg9jb21tYW5kX3VwZGF0ZWQYBiABKAsyDy5Db21t",
            "YW5kVXBkYXRlZEgAEiYKDWV2ZW50X2NyZWF0ZWQYByABKAsyDS5FdmVudENy",
            "ZWF0ZWRIAEIHCgVldmVudCKjAgoRU2VydmVyRGV2aWNlRXZlbnQSEQoJZGV2",
            "aWNlX2lkGAEgASgJEhEKCXRpbWVzdGFtcBgCIAEoCRI1ChVkZXZpY2Vfc3Rh",
            "dHVzX2NoYW5nZWQYAyABKAsyFC5EZXZpY2VTdGF0dXNDaGFuZ2VkSAASKAoO",
            "ZGV2aWNlX3VwZGF0ZWQYBCABKAsyDi5EZXZpY2VVcGRhdGVkSAASKgoPY29t",
            "bWFuZF9jcmVhdGVkGAUgASgLMg8uQ29tbWFuZENyZWF0ZWRIABIqCg9jb21t",
            "YW5kX3VwZGF0ZWQYBiABKAsyDy5Db21tYW5kVXBkYXRlZEgAEiYKDWV2ZW50",
            "X2NyZWF0ZWQYByABKAsyDS5FdmVudENyZWF0ZWRIAEIHCgVldmVudEIWqgIT",
            "QnVzeVRhZy5DbG91ZC5Qcm90b2IGcHJvdG8z"));
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { global::ObnoZa.Cloud.Proto.CommandsReflection.Descriptor, },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.DeviceStatusChanged), global::ObnoZa.Cloud.Proto.DeviceStatusChanged.Parser, new[]{ "Online" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.DeviceUpdated), global::ObnoZa.Cloud.Proto.DeviceUpdated.Parser, new[]{ "StorageMounted", "StorageTotal", "StorageFree", "Rssi", "Temperature" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.CommandCreated), global::ObnoZa.Cloud.Proto.CommandCreated.Parser, new[]{ "CommandId", "Command", "Intent" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.CommandUpdated), global::ObnoZa.Cloud.Proto.CommandUpdated.Parser, new[]{ "CommandId", "Status", "Response" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.EventCreated), global::ObnoZa.Cloud.Proto.EventCreated.Parser, new[]{ "EventType", "EventData" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.ClientDeviceEvent), global::ObnoZa.Cloud.Proto.ClientDeviceEvent.Parser, new[]{ "DeviceId", "Timestamp", "DeviceUpdated", "CommandUpdated", "EventCreated" }, new[]{ "Event" }, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::ObnoZa.Cloud.Proto.ServerDeviceEvent), global::ObnoZa.Cloud.Proto.ServerDeviceEvent.Parser, new[]{ "DeviceId", "Timestamp", "DeviceStatusChanged", "DeviceUpdated", "CommandCreated", "CommandUpdated", "EventCreated" }, new[]{ "Event" }, null, null, null)
          }));
    }

    #region Descriptor
    /// <summary>File descriptor for Events.proto</summary>
    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }
    private static pbr::FileDescriptor descriptor;
    #endregion
  }
}

#endregion Designer generated code
