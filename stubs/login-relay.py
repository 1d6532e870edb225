# Stand-in for the public login relay (login-relay.example:16772, LoginRelay's constants), which
# can't be had here: it echoes whatever each connection sends.
# Start: python3 stubs/login-relay.py
import asyncio


async def echo(reader, writer):
    while data := await reader.read(4096):
        writer.write(data)
        await writer.drain()
    writer.close()


async def main():
    server = await asyncio.start_server(echo, "127.0.0.1", 16772)
    async with server:
        await server.serve_forever()


asyncio.run(main())
