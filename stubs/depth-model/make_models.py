# Makes stand-in depth models (DepthCore*.onnx): input [1,3,518,518] float -> ReduceMean over channels -> output [1,518,518] float.
import os


def varint(n):
    out = bytearray()
    while True:
        b = n & 0x7F
        n >>= 7
        if n:
            out.append(b | 0x80)
        else:
            out.append(b)
            return bytes(out)


def int_field(number, value):
    return varint(number << 3) + varint(value)


def bytes_field(number, value):
    if isinstance(value, str):
        value = value.encode()
    return varint(number << 3 | 2) + varint(len(value)) + value


def tensor_value_info(name, dims):
    shape = b"".join(bytes_field(1, int_field(1, d)) for d in dims)
    tensor_type = int_field(1, 1) + bytes_field(2, shape)   # elem_type FLOAT
    return bytes_field(1, name) + bytes_field(2, bytes_field(1, tensor_type))


def model():
    axes = bytes_field(1, "axes") + int_field(20, 7) + int_field(8, 1)        # INTS [1]
    keepdims = bytes_field(1, "keepdims") + int_field(20, 2) + int_field(3, 0)  # INT 0
    node = (bytes_field(1, "image") + bytes_field(2, "depth") + bytes_field(3, "mean")
            + bytes_field(4, "ReduceMean") + bytes_field(5, axes) + bytes_field(5, keepdims))
    graph = (bytes_field(1, node) + bytes_field(2, "depth_stand_in")
             + bytes_field(11, tensor_value_info("image", [1, 3, 518, 518]))
             + bytes_field(12, tensor_value_info("depth", [1, 518, 518])))
    opset = bytes_field(1, "") + int_field(2, 13)
    return int_field(1, 7) + bytes_field(2, "make_models.py") + bytes_field(7, graph) + bytes_field(8, opset)


models_dir = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "..", "src", "Models")
os.makedirs(models_dir, exist_ok=True)
for file_name in ("DepthCore.onnx", "DepthCoreBalanced.onnx", "DepthCoreEfficient.onnx"):
    with open(os.path.join(models_dir, file_name), "wb") as f:
        f.write(model())
