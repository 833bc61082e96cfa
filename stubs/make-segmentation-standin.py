#!/usr/bin/env python3
"""Stand-in for the u2netp.onnx segmentation model, used by the tests only.

It is NOT a segmentation model. It has the real model's input and output shapes
(input "input" float [1,3,320,320] -> output float [1,1,320,320]) and computes
Sigmoid(ReduceMean over the channels) of the normalized input, so its mask is the
mean of the normalized channels: bright pixels read as foreground, dark ones as
background. The real u2netp.onnx is not shipped (see README).

Writes stubs/u2netp-standin.onnx by encoding the ONNX protobuf directly, with the
Python standard library only. Run: python3 stubs/make-segmentation-standin.py
"""
import os


def varint(value):
    out = bytearray()
    while True:
        byte = value & 0x7F
        value >>= 7
        if value:
            out.append(byte | 0x80)
        else:
            out.append(byte)
            return bytes(out)


def field_varint(number, value):
    return varint(number << 3) + varint(value)


def field_bytes(number, payload):
    if isinstance(payload, str):
        payload = payload.encode()
    return varint(number << 3 | 2) + varint(len(payload)) + payload


def tensor_value_info(name, dims):
    shape = b"".join(field_bytes(1, field_varint(1, d)) for d in dims)       # TensorShapeProto.dim
    tensor = field_varint(1, 1) + field_bytes(2, shape)                      # elem_type FLOAT, shape
    return field_bytes(1, name) + field_bytes(2, field_bytes(1, tensor))     # ValueInfoProto


def node(op_type, inputs, outputs, attributes=b""):
    body = b"".join(field_bytes(1, i) for i in inputs)
    body += b"".join(field_bytes(2, o) for o in outputs)
    return body + field_bytes(4, op_type) + attributes


axes = field_bytes(1, "axes") + field_varint(8, 1) + field_varint(20, 7)           # INTS [1]
keepdims = field_bytes(1, "keepdims") + field_varint(3, 1) + field_varint(20, 2)   # INT 1
graph = field_bytes(1, node("ReduceMean", ["input"], ["mean"], field_bytes(5, axes) + field_bytes(5, keepdims)))
graph += field_bytes(1, node("Sigmoid", ["mean"], ["mask"]))
graph += field_bytes(2, "u2netp-standin")
graph += field_bytes(11, tensor_value_info("input", [1, 3, 320, 320]))
graph += field_bytes(12, tensor_value_info("mask", [1, 1, 320, 320]))

model = field_varint(1, 7) + field_bytes(2, "make-segmentation-standin") + field_bytes(7, graph)
model += field_bytes(8, field_bytes(1, "") + field_varint(2, 13))                 # opset 13

path = os.path.join(os.path.dirname(os.path.abspath(__file__)), "u2netp-standin.onnx")
with open(path, "wb") as f:
    f.write(model)
print(f"wrote {path} ({len(model)} bytes)")
