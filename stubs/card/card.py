"""Stand-in for a card reader holding a Romanian identity card (CEI), shared by the opensc-tool
and npa-tool stand-ins beside it. The device cannot be had here and npa-tool is not in Debian.

The card folder ($READCI_CARD, default ./sample) describes the device: reader (its name; no file:
no reader), atr (no file: no card), can, mrz (90 characters), photo.jpg, and the flags exclusive
(another program holds the card), not-cei (no eMRTD application), silent (the card does not
answer) and hang (the reader does not answer: the tool never returns). Every answer is computed
from those files, in the real tools' output formats."""
import os
import sys
import time

FOLDER = os.environ.get('READCI_CARD') or os.path.join(os.path.dirname(os.path.realpath(__file__)), 'sample')


def read(name):
    path = os.path.join(FOLDER, name)
    if not os.path.exists(path):
        return None
    with open(path, 'rb') as f:
        return f.read()


def text(name):
    data = read(name)
    return None if data is None else data.decode().strip()


def flag(name):
    return os.path.exists(os.path.join(FOLDER, name))


def fail(message, code=1):
    sys.stderr.write(message + '\n')
    sys.exit(code)


def start():
    """Every call first meets the reader: one that does not answer never lets the tool return."""
    if flag('hang'):
        while True:
            time.sleep(3600)


def atr_hex():
    """The ATR as opensc-tool prints it: lowercase hex bytes joined by colons."""
    atr = text('atr')
    return None if atr is None else ':'.join('%02x' % b for b in bytes.fromhex(atr.replace(':', '').replace(' ', '')))


def reader_number(args):
    number = args[args.index('--reader') + 1] if '--reader' in args else '0'
    if text('reader') is None or number != '0':
        fail('Failed to connect to reader: No readers found' if text('reader') is None
             else 'Failed to connect to reader: Invalid arguments')


def tlv(tag, value):
    """A BER-TLV with its length in short or long form."""
    n = len(value)
    if n < 0x80:
        length = bytes([n])
    else:
        size = (n.bit_length() + 7) // 8
        length = bytes([0x80 | size]) + n.to_bytes(size, 'big')
    return tag + length + value


def dg1():
    """EF.DG1: 61 L 5F1F L <MRZ>."""
    mrz = ''.join(text('mrz').split()).encode('ascii')
    return tlv(b'\x61', tlv(b'\x5F\x1F', mrz))


def dg2():
    """EF.DG2: the biometric information group template holding one ISO 19794-5 face record whose
    image is the JPEG of photo.jpg."""
    jpeg = read('photo.jpg') or b''
    image_info = bytes([1, 0]) + (0).to_bytes(2, 'big') * 2 + bytes([1, 2]) + (0).to_bytes(2, 'big') * 2
    block_body = (0).to_bytes(2, 'big') + bytes(14) + image_info + jpeg
    block = (4 + len(block_body)).to_bytes(4, 'big') + block_body
    record = b'FAC\x00010\x00' + (14 + len(block)).to_bytes(4, 'big') + (1).to_bytes(2, 'big') + block
    header = tlv(b'\xA1', tlv(b'\x80', b'\x01\x01') + tlv(b'\x87', b'\x01\x01') + tlv(b'\x88', b'\x00\x08'))
    template = tlv(b'\x7F\x60', header + tlv(b'\x5F\x2E', record))
    return tlv(b'\x75', tlv(b'\x7F\x61', tlv(b'\x02', b'\x01') + template))


def hex_dump(data):
    """OpenSC's util_hex_dump_asc: 16 bytes a line as "XX ", then the printable-ASCII column; the
    last line is padded with spaces when there is more than one line."""
    lines = []
    for i in range(0, len(data), 16):
        chunk = data[i:i + 16]
        hex_part = ''.join('%02X ' % b for b in chunk)
        if lines:
            hex_part += '   ' * (16 - len(chunk))
        lines.append(hex_part + ''.join(chr(b) if 32 <= b < 127 else '.' for b in chunk))
    return '\n'.join(lines)
