/* Stand-in for kernel32's CreateNamedPipe (see README.md). This machine has no Windows named
   pipes, and its .NET runtimes refuse a FileStream over a handle that they did not open, so no
   pipe could be read here: the call answers INVALID_HANDLE_VALUE, and NamedPipeServer's listen
   thread ends, as on Windows when a pipe cannot be made. */
#include <stdint.h>

intptr_t CreateNamedPipe(const void *name, uint32_t openMode, uint32_t pipeMode, uint32_t maxInstances,
                         uint32_t outBufferSize, uint32_t inBufferSize, uint32_t defaultTimeOut,
                         void *securityAttributes)
{
    return -1;
}
