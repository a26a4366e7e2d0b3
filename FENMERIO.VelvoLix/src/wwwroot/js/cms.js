// The CMS page editor: Editor.js with its header, list, image and table tools on #editorjs.
// Changes go to the page's ContentChanged, image files to AttachFile and image URLs to AttachUrl.

const libraries = ['editorjs', 'header', 'list', 'image', 'table'];

function loadScript(name) {
    return new Promise((resolve, reject) => {
        const script = document.createElement('script');
        script.src = `/lib/editorjs/${name}.umd.js`;
        script.onload = resolve;
        script.onerror = () => reject(new Error(`Could not load ${script.src}`));
        document.head.appendChild(script);
    });
}

// A module runs once, so the UMD builds (globals EditorJS, Header, EditorjsList, ImageTool, Table) load once.
const loaded = libraries.reduce((previous, name) => previous.then(() => loadScript(name)), Promise.resolve());

export async function CMS(existingJson, dotnetRef) {
    await loaded;

    const editor = new EditorJS({
        holder: 'editorjs',
        data: JSON.parse(existingJson),
        tools: {
            header: Header,
            list: { class: EditorjsList, inlineToolbar: true },
            table: { class: Table, inlineToolbar: true },
            image: {
                class: ImageTool,
                config: {
                    uploader: {
                        uploadByFile: async file => dotnetRef.invokeMethodAsync('AttachFile',
                            new Uint8Array(await file.arrayBuffer()), file.name, file.type),
                        uploadByUrl: url => dotnetRef.invokeMethodAsync('AttachUrl', url)
                    }
                }
            }
        },
        onChange: async api => {
            const output = await api.saver.save();
            await dotnetRef.invokeMethodAsync('ContentChanged', JSON.stringify(output));
        }
    });
    await editor.isReady;

    return {
        dispose: () => editor.destroy()
    };
}
